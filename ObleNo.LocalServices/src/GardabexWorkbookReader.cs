/*
 * Loads a reconciliation workbook and turns two named sheets into sales and accounting import
 * rows. Read opens the file read-only. ReadSheet copies each sheet into a detached SheetData whose
 * cells already hold their resolved text. The Text, Date, Number and Integer helpers then read
 * those copies by one-based column number. Sales reading stops at the first row with an empty
 * column A. Accounting reading groups movements under account header rows and stops after two
 * consecutive blank rows. Missing files, sheets and unparsable values raise WorkflowException.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObleNo.Application.Access;
using ObleNo.Application.Tools;

namespace ObleNo.LocalServices;

public sealed class GardabexWorkbookReader : IGardabexWorkbookReader
{
    private static readonly Regex AccountPattern = new("^\\d{4}-\\d{3}-\\d{3}$", RegexOptions.Compiled);

    public GardabexWorkbookData Read(string path, string taxpayerRfc, CancellationToken ct)
    {
        if (!File.Exists(path)) throw new WorkflowException("No se encontró el archivo de conciliación seleccionado.");
        // The document is disposed when Read returns, so ReadSheet resolves all cell text into
        // standalone copies first.
        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart ?? throw new WorkflowException("El libro de Excel no es válido.");
        var sales = ReadSheet(workbook, "ExpVentas");
        var accounting = ReadSheet(workbook, "AuxConta");
        return new GardabexWorkbookData(ReadSales(sales, taxpayerRfc, ct), ReadAccounting(accounting, taxpayerRfc, ct));
    }

    private static List<GardabexSalesImportRow> ReadSales(SheetData data, string rfc, CancellationToken ct)
    {
        var rows = new List<GardabexSalesImportRow>();
        // Row 1 is the header and is skipped. Rows lacking a RowIndex count as 0 and are skipped
        // too. Rows are taken in document order, without sorting.
        foreach (var row in data.Elements<Row>().Where(x => (x.RowIndex?.Value ?? 0) >= 2))
        {
            ct.ThrowIfCancellationRequested();
            // The first row with an empty column A ends the sheet, even if later rows hold data.
            if (string.IsNullOrWhiteSpace(Text(row, 1))) break;
            // Date throws on an empty or unparsable value, so every sales row needs valid dates in
            // columns E and R.
            var issue = Date(row, 5);
            var register = Date(row, 18);
            // Ejercicio, Periodo and Dia are split from the issue date. GeneraPoliza is 1 only
            // when column S reads "NO" in any letter case, otherwise 0.
            rows.Add(new GardabexSalesImportRow
            {
                RfcContribuyente = rfc, Movimiento = Text(row, 1), Mov = Text(row, 3), MovID = Text(row, 4),
                FechaEmision = issue, Ejercicio = issue.Year, Periodo = issue.Month, Dia = issue.Day,
                Cliente = Text(row, 6), Sucursal = Integer(row, 7), Almacen = Text(row, 8),
                SubTotal = Number(row, 9), Impuestos = Number(row, 10), Total = Number(row, 11),
                Poliza = Text(row, 12), PolizaConsecutivo = Text(row, 13), Estatus = Text(row, 14), UUID = Text(row, 15),
                Agente = Text(row, 16), Usuario = Text(row, 17), FechaRegistro = register,
                GeneraPoliza = Text(row, 19).Equals("NO", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                Concepto = Text(row, 20), Referencia = Text(row, 21), Observaciones = Text(row, 22)
            });
        }
        return rows;
    }

    private static List<GardabexAccountingImportRow> ReadAccounting(SheetData data, string rfc, CancellationToken ct)
    {
        // Rows are sorted by RowIndex so each movement follows the account header that precedes it
        // on the sheet.
        var rows = data.Elements<Row>().OrderBy(x => x.RowIndex?.Value ?? 0).ToArray();
        var result = new List<GardabexAccountingImportRow>();
        var currentAccount = "";
        var currentDescription = "";
        var blanks = 0;
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            var first = Text(row, 2);
            var poliza = Text(row, 3);
            // A row counts as blank when columns A to F are empty, even if later columns hold
            // values.
            var empty = Enumerable.Range(1, 6).All(column => string.IsNullOrWhiteSpace(Text(row, column)));
            if (empty)
            {
                blanks++;
                // One blank row is skipped, and the counter resets once data follows. A second
                // consecutive blank row ends the sheet.
                if (blanks >= 2) break;
                continue;
            }
            blanks = 0;
            // A header row has an account code such as 1234-567-890 in column B. That code and the
            // column C text apply to every following movement until the next header.
            if (AccountPattern.IsMatch(first)) { currentAccount = first; currentDescription = poliza; continue; }
            // Skipped are rows repeating the current account code in column B, rows with no poliza
            // in column C, and rows with nothing in column I.
            if (first.Equals(currentAccount, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(poliza) || string.IsNullOrWhiteSpace(Text(row, 9))) continue;
            // A movement before any header is rejected rather than filed under an empty account.
            if (string.IsNullOrWhiteSpace(currentAccount)) throw new WorkflowException("La hoja AuxConta contiene movimientos antes del encabezado de cuenta contable.");
            var emitted = Date(row, 10);
            var exchangeRate = Number(row, 9, 1);
            var mov = Text(row, 6);
            var movId = Text(row, 7);
            result.Add(new GardabexAccountingImportRow
            {
                Empresa = rfc, CuentaContable = currentAccount, Descripcion = currentDescription,
                PolizaContable = poliza, Concepto = Text(row, 4), Origen = Text(row, 5), Mov = mov, MovID = movId,
                Movimiento = (mov + " " + movId).Trim(), Moneda = Default(Text(row, 8), "Pesos"), TipoCambio = exchangeRate,
                FechaEmision = emitted.Date, Ejercicio = emitted.Year, Periodo = emitted.Month, Dia = emitted.Day,
                Debe = Number(row, 11), Haber = Number(row, 12), Sucursal = Integer(row, 1), CentroCosto = first
            });
        }
        return result;
    }

    private static SheetData ReadSheet(WorkbookPart workbook, string name)
    {
        var sheets = workbook.Workbook.Sheets?.Elements<Sheet>();
        var sheet = sheets?.FirstOrDefault(x => string.Equals(x.Name?.Value, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new WorkflowException($"No se encontró la hoja '{name}' en el archivo Excel.");
        var worksheet = (WorksheetPart)workbook.GetPartById(sheet.Id!);
        var shared = workbook.SharedStringTablePart?.SharedStringTable;
        var sourceData = worksheet.Worksheet.GetFirstChild<SheetData>()
            ?? throw new WorkflowException($"La hoja '{name}' está vacía.");
        // Every copied cell becomes an explicit string holding resolved text. Its CellReference is
        // kept because Text locates cells only through it.
        var copy = new SheetData();
        foreach (var sourceRow in sourceData.Elements<Row>())
        {
            var row = new Row { RowIndex = sourceRow.RowIndex };
            foreach (var sourceCell in sourceRow.Elements<Cell>())
            {
                var value = CellText(sourceCell, shared);
                row.Append(new Cell
                {
                    CellReference = sourceCell.CellReference,
                    DataType = CellValues.String,
                    CellValue = new CellValue(value)
                });
            }
            copy.Append(row);
        }
        return copy;
    }

    private static string CellText(Cell cell, SharedStringTable? shared)
    {
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InlineString?.Text?.Text?.Trim() ?? "";
        var raw = cell.CellValue?.Text ?? cell.InnerText ?? "";
        // A shared-string cell stores an index into the shared table, and an index past the end
        // yields "". Numeric cells, including dates stored as serials, pass through as their raw
        // text.
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(raw, out var index))
            return shared?.Elements<SharedStringItem>().ElementAtOrDefault(index)?.InnerText.Trim() ?? "";
        return raw.Trim();
    }

    /// <summary>
    /// A cell that is absent in that column yields "".
    /// </summary>
    private static string Text(Row row, int column) =>
        row.Elements<Cell>().FirstOrDefault(cell => Column(cell.CellReference?.Value) == column)?.CellValue?.Text?.Trim() ?? "";

    private static int Column(string? reference)
    {
        var letters = reference?.TakeWhile(char.IsLetter) ?? [];
        var result = 0;
        // Letters are read as base 26 with A as 1 ('A' is 65, minus 64). TakeWhile stops at the
        // row digits, so "AB12" gives 1*26+2 = 28.
        foreach (var letter in letters) result = result * 26 + char.ToUpperInvariant(letter) - 64;
        return result;
    }

    private static DateTime Date(Row row, int column)
    {
        var raw = Text(row, column);
        // Text dates are tried in the current culture, then the invariant one. After that the text
        // is read as an OLE Automation serial, where 1.5 is noon on 31 Dec 1899. An out-of-range
        // serial throws ArgumentException, which falls through to the WorkflowException.
        if (DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date) ||
            DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date;
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var oa))
        {
            try { return DateTime.FromOADate(oa); } catch (ArgumentException) { }
        }
        throw new WorkflowException($"La fecha '{raw}' de la hoja de conciliación no es válida.");
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    private static int Integer(Row row, int column) => (int)Math.Round(Number(row, column));
    private static double Number(Row row, int column, double fallback = 0)
    {
        var raw = Text(row, column);
        // A blank cell returns the fallback, which is 0 unless the caller passes another value.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // The invariant culture is tried first, so "1,234.5" reads as 1234.5 under any current
        // culture. NumberStyles.Any also accepts currency symbols and parentheses.
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ||
            double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value)) return value;
        throw new WorkflowException($"El valor numérico '{raw}' de la hoja de conciliación no es válido.");
    }
    /// <summary>
    /// Whitespace-only text counts as missing and is replaced by the fallback.
    /// </summary>
    private static string Default(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
