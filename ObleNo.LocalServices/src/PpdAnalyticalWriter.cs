/*
 * Builds a filled PPD reconciliation workbook from an embedded .xlsx template chosen by direction,
 * working on an in-memory copy and returning its bytes. The taxpayer's name and RFC go into cells
 * B1 and B3 of two reconciliation sheets, and the "Integración" sheet's data rows are replaced
 * with one row per input item, one column per property of the row type found by reflection. The
 * table range is then resized to fit the new rows. Pivot caches are pointed at that table, and the
 * workbook is marked to recalculate and refresh when opened.
 */
using System.Globalization;
using System.Reflection;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;

namespace ObleNo.LocalServices;

/// <summary>
/// Fills the official PPD workbook templates, keeping their formulas and formatting.
/// </summary>
public sealed class PpdAnalyticalWriter : IPpdAnalyticalWriter
{
    public byte[] Write(
        IReadOnlyList<olstVisorSATInresosPPDR> rows,
        string direction,
        Taxpayer taxpayer,
        CancellationToken ct)
    {
        // The direction becomes part of the embedded resource name, so only these two values match
        // a template.
        if (direction is not ("Emitidos" or "Recibidos"))
        {
            throw new ArgumentException("Tipo de consulta no reconocido.");
        }
        if (rows.Count == 0)
        {
            throw new ArgumentException("No hay datos para exportar.");
        }

        // For example, "Emitidos" loads "ObleNo.LocalServices.ConciliacionEmitidosPPD.xlsx". Edits
        // go to the expandable MemoryStream copy, not to the resource stream.
        using var stream = typeof(PpdAnalyticalWriter).Assembly.GetManifestResourceStream(
            $"ObleNo.LocalServices.Conciliacion{direction}PPD.xlsx")!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // Disposing the document at the end of this block saves the changes into memory, so the
        // ToArray call further down must come after it.
        using (var workbook = SpreadsheetDocument.Open(memory, true))
        {
            var workbookPart = workbook.WorkbookPart!;
            var knownSheets = workbookPart.Workbook.Sheets!.Elements<Sheet>().ToArray();
            // Each sheet name must appear exactly once, or Single throws, and Set needs cells B1
            // and B3 to already exist.
            foreach (var name in new[] { "ConciliaciónTotales", "ConciliaciónPorUUID" })
            {
                var sheetData = ((WorksheetPart)workbookPart.GetPartById(
                    knownSheets.Single(x => x.Name == name).Id!)).Worksheet.GetFirstChild<SheetData>()!;
                Set(sheetData, "B1", taxpayer.Name);
                Set(sheetData, "B3", taxpayer.Rfc);
            }
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(
                knownSheets.Single(x => x.Name == "Integración").Id!);
            var data = worksheetPart.Worksheet.GetFirstChild<SheetData>()!;
            // Row 2 is read before the rows are cleared because it supplies one style per column
            // letter ("C2" becomes "C"). If there is no row 2, every cell gets style 0.
            var styleRow = data.Elements<Row>().FirstOrDefault(x => x.RowIndex == 2);
            var styles = styleRow?.Elements<Cell>().ToDictionary(
                x => new string(((string)x.CellReference!).Where(char.IsLetter).ToArray()),
                x => x.StyleIndex?.Value ?? 0U) ?? new Dictionary<string, uint>();
            // ToArray takes a snapshot so rows can be removed while looping; row 1, the header, is
            // kept.
            foreach (var dataRow in data.Elements<Row>().Where(x => x.RowIndex!.Value > 1).ToArray())
            {
                dataRow.Remove();
            }
            var properties = typeof(olstVisorSATInresosPPDR).GetProperties();
            var table = worksheetPart.TableDefinitionParts.Single().Table!;
            // Columns follow the order GetProperties returns, so the table must have exactly one
            // column per property.
            if (table.TableColumns!.Count!.Value != properties.Length)
            {
                throw new InvalidOperationException("La plantilla PPD no coincide con el contrato original.");
            }
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                ct.ThrowIfCancellationRequested();
                // Item i goes in sheet row i + 2, directly under the header.
                var row = new Row { RowIndex = (uint)rowIndex + 2 };
                data.Append(row);
                for (var columnIndex = 0; columnIndex < properties.Length; columnIndex++)
                {
                    var reference = Letters(columnIndex);
                    var value = properties[columnIndex].GetValue(rows[rowIndex]);
                    var cell = new Cell
                    {
                        CellReference = reference + (rowIndex + 2).ToString(),
                        StyleIndex = styles.GetValueOrDefault(reference)
                    };
                    // Decimals and doubles are written as numbers in invariant culture, so 1234.5
                    // becomes "1234.5" with a dot. Every other value, null included, becomes
                    // inline text, and null gives an empty string.
                    if (value is decimal or double)
                    {
                        cell.DataType = CellValues.Number;
                        cell.CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                    }
                    else
                    {
                        cell.DataType = CellValues.InlineString;
                        cell.InlineString = new InlineString(new Text(value?.ToString() ?? "")
                        { Space = SpaceProcessingModeValues.Preserve });
                    }
                    row.Append(cell);
                }
            }
            // With 30 properties and 5 rows this gives "A1:AD6", header included.
            var range = $"A1:{Letters(properties.Length - 1)}{rows.Count + 1}";
            table.Reference = range;
            if (table.AutoFilter is not null)
            {
                table.AutoFilter.Reference = range;
            }
            // The optional dimension element is removed so no stored used-range is left that no
            // longer matches the rows.
            worksheetPart.Worksheet.GetFirstChild<SheetDimension>()?.Remove();

            // Clearing the sheet and range and naming the table makes each pivot cache follow the
            // table's new extent when it refreshes on load.
            foreach (var pivotCache in workbookPart.PivotTableCacheDefinitionParts)
            {
                pivotCache.PivotCacheDefinition!.RefreshOnLoad = true;
                pivotCache.PivotCacheDefinition.EnableRefresh = true;
                var source = pivotCache.PivotCacheDefinition.CacheSource?.WorksheetSource;
                if (source is not null)
                {
                    source.Name = table.Name;
                    source.Reference = null;
                    source.Sheet = null;
                }
            }
            // Deleting the calculation chain and forcing a full calculation on load makes the
            // template's formulas recompute over the new rows.
            var chain = workbookPart.CalculationChainPart;
            if (chain is not null)
            {
                workbookPart.DeletePart(chain);
            }
            workbookPart.Workbook.CalculationProperties = new CalculationProperties
            {
                CalculationMode = CalculateModeValues.Auto,
                FullCalculationOnLoad = true,
                ForceFullCalculation = true
            };
            var workbookView = workbookPart.Workbook.BookViews?.Elements<WorkbookView>().FirstOrDefault();
            if (workbookView is not null)
            {
                // ActiveTab is the zero-based position of the per-UUID sheet in the workbook's
                // sheet list.
                workbookView.ActiveTab = (uint)Array.FindIndex(
                    knownSheets,
                    x => x.Name == "ConciliaciónPorUUID");
            }
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Converts a zero-based column index to spreadsheet letters in bijective base 26. For 26 the
    /// value becomes 27, giving 'A' with 1 left over, then 'A' again, so the result is "AA"; 0
    /// gives "A" and 25 gives "Z".
    /// </summary>
    private static string Letters(int column)
    {
        var result = "";
        column++;
        while (column > 0)
        {
            result = (char)('A' + (column - 1) % 26) + result;
            column = (column - 1) / 26;
        }
        return result;
    }

    private static void Set(SheetData data, string address, string text)
    {
        // The row number comes from the address's digits, so "B3" gives 3. Exactly one matching
        // row and cell must exist.
        var number = uint.Parse(new string(address.Where(char.IsDigit).ToArray()));
        var cell = data.Elements<Row>().Single(x => x.RowIndex?.Value == number)
            .Elements<Cell>().Single(x => (string?)x.CellReference == address);
        // Clears any old value or formula before putting the text in as an inline string.
        cell.RemoveAllChildren();
        cell.DataType = CellValues.InlineString;
        cell.InlineString = new InlineString(new Text(text));
    }
}
