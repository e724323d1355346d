/*
 * Fills an embedded payroll workbook template and returns the saved package as bytes. The template
 * is copied into memory and opened for editing. The "Integración" sheet's data rows are replaced
 * with one row per record, and its table and autofilter ranges are resized to match. The "Resumen"
 * sheet receives taxpayer details and a summary built by PayrollPivotCache, using styles added
 * through UuidReportWriter.AddStyle. Finally, Excel is told to recalculate on load and the summary
 * is made the selected tab.
 */
using System.Globalization;
using System.IO.Compression;
using CalnoTia.Objetos.VisorSAT;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;

namespace ObleNo.LocalServices;
/// <summary>
/// Writes the two supplied workbook pages while preserving table, pivot, chart, and drawing parts.
/// </summary>
public sealed class PayrollAnalyticalWriter : IPayrollAnalyticalWriter
{
    public byte[] Write(IReadOnlyList<olstVisorSATNominasD> rows, Taxpayer taxpayer, CancellationToken ct)
    {
        if (rows.Count == 0) throw new ArgumentException("No hay datos de analítica para exportar.");
        ct.ThrowIfCancellationRequested();
        using var stream = typeof(PayrollAnalyticalWriter).Assembly
            .GetManifestResourceStream("ObleNo.LocalServices.AnaliticaNominaE.xlsx")!;
        using var output = new MemoryStream();
        // The template is copied into a growable memory stream so the package is edited and saved
        // there, leaving the embedded resource untouched.
        stream.CopyTo(output);
        using var document = SpreadsheetDocument.Open(output, true);
        var workbook = document.WorkbookPart!;
        var sheets = workbook.Workbook.Sheets!.Elements<Sheet>().ToArray();
        // Single throws if the sheet name is missing or appears twice.
        WorksheetPart Part(string name) =>
            (WorksheetPart)workbook.GetPartById(sheets.Single(x => x.Name == name).Id!);
        var integration = Part("Integración");
        var summarySheet = Part("Resumen");
        var data = integration.Worksheet.GetFirstChild<SheetData>()!;
        var stylesheet = workbook.WorkbookStylesPart!.Stylesheet;
        var body = UuidReportWriter.AddStyle(stylesheet, false, "FF000000", "FFFFFFFF", 11);
        var number = UuidReportWriter.AddStyle(stylesheet, false, "FF000000", "FFFFFFFF", 11, true);
        var headerStyle = UuidReportWriter.AddStyle(stylesheet, true, "FFFFFFFF", "FF2C3F55", 11);
        // Row 1 (the header) is kept. ToArray materialises the rows first so removal does not
        // disturb the enumeration.
        foreach (var row in data.Elements<Row>().Where(x => x.RowIndex!.Value > 1).ToArray()) row.Remove();
        var properties = typeof(olstVisorSATNominasD).GetProperties();
        var table = integration.TableDefinitionParts.Single().Table!;
        // Values map to table columns by property position, so a count mismatch aborts. With 88
        // properties the 89th column gets null and is written as an empty string.
        if (properties.Length != 88 || table.TableColumns!.Count!.Value != 89)
            throw new InvalidOperationException("La plantilla de nómina no coincide con el contrato original.");
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var row = new Row { RowIndex = (uint)(rowIndex + 2) }; data.Append(row);
            for (var column = 0; column < 89; column++)
            {
                // Record values are read through reflection in the order GetProperties returns
                // them.
                var value = column < properties.Length ? properties[column].GetValue(rows[rowIndex]) : null;
                row.Append(Cell(Letters(column) + (rowIndex + 2), value,
                    value is decimal or double ? number : body));
            }
        }
        // Column index 88 gives "CK" (89 = 3×26 + 11, so C then K). The range spans the header
        // plus every data row: 5 rows give A1:CK6.
        var reference = $"A1:CK{rows.Count + 1}";
        table.Reference = reference; table.AutoFilter!.Reference = reference;
        // Removing the dimension element keeps the template's stale used-range size out of the
        // saved sheet.
        integration.Worksheet.GetFirstChild<SheetDimension>()?.Remove();
        var summary = summarySheet.Worksheet.GetFirstChild<SheetData>()!;
        // Set requires these cells to already exist in the template.
        Set(summary, "B1", taxpayer.Name); Set(summary, "B3", taxpayer.Rfc); Set(summary, "B4", "Analítica de CFDI Nómina");
        new PayrollPivotCache(workbook, summarySheet)
            .PopulateSummary(summary, rows, headerStyle, body, number, ct);
        summarySheet.Worksheet.GetFirstChild<SheetDimension>()?.Remove();
        summarySheet.Worksheet.GetFirstChild<SortState>()?.Remove();
        var columns = summarySheet.Worksheet.GetFirstChild<Columns>(); columns!.RemoveAllChildren();
        foreach (var (index, width) in new (uint, double)[] { (1, 22), (2, 22), (3, 24), (4, 18), (5, 45) })
            columns.Append(new Column { Min = index, Max = index, Width = width, CustomWidth = true });
        columns.Append(new Column { Min = 6, Max = 18, Width = 20, CustomWidth = true });
        // The old calculation chain no longer matches the rewritten cells, so it is dropped and a
        // full recalculation on open is forced.
        if (workbook.CalculationChainPart is { } chain) workbook.DeletePart(chain);
        workbook.Workbook.CalculationProperties = new()
        { CalculationMode = CalculateModeValues.Auto, FullCalculationOnLoad = true, ForceFullCalculation = true };
        workbook.Workbook.BookViews!.Elements<WorkbookView>().First().ActiveTab = 1;
        foreach (var sheetPart in workbook.WorksheetParts)
            foreach (var view in sheetPart.Worksheet.Descendants<SheetView>()) view.TabSelected = sheetPart == summarySheet;
        // The package reaches the stream only when the document is disposed, so that comes first.
        document.Dispose();
        return output.ToArray();
    }
    internal static string Letters(int column)
    {
        var result = ""; column++;
        // Bijective base-26 conversion: index 27 becomes 28, giving 'B' and then 'A', so the
        // result is "AB".
        while (column > 0) { result = (char)('A' + (column - 1) % 26) + result; column = (column - 1) / 26; }
        return result;
    }
    internal static string TextValue(object? value) =>
        value is DateTime date
            ? date.ToString(CultureInfo.GetCultureInfo("es-MX"))
            : value?.ToString() ?? "";
    internal static Cell Cell(string address, object? value, uint style = 0) =>
        value is decimal or double or int or long
            ? new() { CellReference = address, DataType = CellValues.Number,
                StyleIndex = style, CellValue = new(Convert.ToString(value, CultureInfo.InvariantCulture)!) }
            : new()
            {
                CellReference = address, DataType = CellValues.InlineString, StyleIndex = style,
                InlineString = new([new Text(TextValue(value)) { Space = SpaceProcessingModeValues.Preserve }])
            };
    private static void Set(SheetData data, string address, string text)
    {
        // Single throws if the address is absent. The replacement cell keeps the old cell's style.
        var cell = data.Descendants<Cell>().Single(x => x.CellReference == address);
        cell.Parent!.ReplaceChild(Cell(address, text, cell.StyleIndex?.Value ?? 0), cell);
    }
}
