/*
 * Fills an embedded Excel analytic template with accounting result rows and returns the finished
 * workbook as bytes. The template is copied into memory and edited there. Each row object is
 * written into the table on the "Integración" sheet, and the taxpayer's name and RFC go onto the
 * "Resumen" sheet. Pivot caches, external links, drawing ids, calculation settings and the
 * selected tab are then adjusted so Excel recalculates and refreshes the workbook when it opens.
 * Cell building, cell replacement and column-letter conversion are done by small static helpers.
 */
using System.Globalization;
using System.Reflection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObleNo.Application.Access;
using ObleNo.Application.Tools;

namespace ObleNo.LocalServices;

public sealed class GardabexAnalyticalWriter : IGardabexAnalyticalWriter
{
    public byte[] Write(IReadOnlyList<GardabexAccountingResultRow> rows, Taxpayer taxpayer, CancellationToken ct)
    {
        // An empty list is rejected before the template is opened, so an output never has only the
        // header row.
        if (rows.Count == 0) throw new ArgumentException("No hay información de Contabilidad / SAT para exportar.");
        ct.ThrowIfCancellationRequested();
        using Stream template = typeof(GardabexAnalyticalWriter).Assembly.GetManifestResourceStream(
            "ObleNo.LocalServices.BrareNorVtasContaCAnalitica.xlsx")
            ?? throw new InvalidOperationException("No se encontró la plantilla analítica de Casa Botánica.");
        using MemoryStream memory = new();
        // The resource stream is copied into a writable memory stream because the package is
        // opened for editing.
        template.CopyTo(memory);
        using (SpreadsheetDocument document = SpreadsheetDocument.Open(memory, true))
        {
            WorkbookPart workbook = document.WorkbookPart!;
            Sheet[] sheets = workbook.Workbook.Sheets!.Elements<Sheet>().ToArray();
            // Single throws if the named sheet is missing or appears more than once.
            WorksheetPart Part(string name) => (WorksheetPart)workbook.GetPartById(sheets.Single(x => x.Name == name).Id!);
            WorksheetPart input = Part("Integración");
            WorksheetPart summary = Part("Resumen");
            Table table = input.TableDefinitionParts.Single().Table;
            // Each table header must match a property name of the result row. The order of the
            // header columns sets the order in which property values are written.
            PropertyInfo[] columns = table.TableColumns!.Elements<TableColumn>().Select(x => x.Name!.Value!).ToArray()
                .Select(name => typeof(GardabexAccountingResultRow).GetProperty(name)
                    ?? throw new InvalidOperationException($"La plantilla requiere la columna '{name}', que no existe en el resultado Contabilidad / SAT.")).ToArray();
            // 45 columns run from A to AS, which matches the range written below.
            if (columns.Length != 45) throw new InvalidOperationException("La plantilla analítica de Casa Botánica no contiene las 45 columnas esperadas.");
            SheetData data = input.Worksheet.GetFirstChild<SheetData>()!;
            Row? firstRow = data.Elements<Row>().FirstOrDefault(x => x.RowIndex?.Value == 2);
            // Styles are read from data row 2 before it is deleted and are keyed by column
            // letters. A column with no styled cell gets style 0.
            Dictionary<string, uint> styles = firstRow?.Elements<Cell>().ToDictionary(x => Letters(x.CellReference!.Value!), x => x.StyleIndex?.Value ?? 0U) ?? [];
            // ToArray takes a copy so rows can be removed while iterating. Header row 1 is kept.
            foreach (Row row in data.Elements<Row>().Where(x => x.RowIndex!.Value! > 1).ToArray()) row.Remove();
            for (int index = 0; index < rows.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // Data starts under the header, so list index 0 goes to Excel row 2.
                int excelRow = index + 2;
                Row outputRow = new() { RowIndex = (uint)excelRow };
                for (int column = 0; column < columns.Length; column++)
                {
                    string letter = ColumnLetters(column);
                    outputRow.Append(Cell(letter + excelRow, columns[column].GetValue(rows[index]), styles.GetValueOrDefault(letter)));
                }
                data.Append(outputRow);
            }
            // For example, 3 rows give A1:AS4, covering the header and three data rows.
            string reference = $"A1:AS{rows.Count + 1}";
            table.Reference = reference;
            if (table.AutoFilter is not null) table.AutoFilter.Reference = reference;
            // The stored dimension would describe the template's old extent, so it is dropped.
            input.Worksheet.GetFirstChild<SheetDimension>()?.Remove();
            Set(summary.Worksheet.GetFirstChild<SheetData>()!, "B1", taxpayer.Name);
            Set(summary.Worksheet.GetFirstChild<SheetData>()!, "B3", taxpayer.Rfc);
            // Remove all cached pivot records while leaving the PivotTableDefinitionPart declarations untouched.
            foreach (PivotTableCacheDefinitionPart cachePart in workbook.PivotTableCacheDefinitionParts)
            {
                // Each cache is emptied and set to refresh on load. Its source is pointed at the
                // table by name, so the refresh reads the newly written range.
                cachePart.PivotCacheDefinition!.RefreshOnLoad = true;
                cachePart.PivotCacheDefinition.EnableRefresh = true;
                cachePart.PivotCacheDefinition.SaveData = false;
                cachePart.PivotCacheDefinition.RecordCount = 0U;
                WorksheetSource? source = cachePart.PivotCacheDefinition.CacheSource?.WorksheetSource;
                if (source is not null) { source.Name = table.Name; source.Reference = null; source.Sheet = null; }
                PivotCacheRecords? records = cachePart.PivotTableCacheRecordsPart?.PivotCacheRecords;
                if (records is not null) { records.RemoveAllChildren(); records.Count = 0U; records.Save(); }
                cachePart.PivotCacheDefinition.Save();
            }
            foreach (ExternalWorkbookPart externalLink in workbook.ExternalWorkbookParts.ToArray()) workbook.DeletePart(externalLink);
            workbook.Workbook.ExternalReferences?.Remove();
            foreach (DrawingsPart drawings in workbook.WorksheetParts.Select(x => x.DrawingsPart).Where(x => x is not null).Cast<DrawingsPart>().Distinct())
            {
                // Shape ids are renumbered from 1 within each drawing part.
                uint identifier = 1;
                foreach (var shape in drawings.WorksheetDrawing!.Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties>()) shape.Id = identifier++;
                drawings.WorksheetDrawing.Save();
            }
            // The old calculation chain lists template cells. Removing it and forcing full
            // calculation on load makes Excel rebuild the results.
            if (workbook.CalculationChainPart is not null) workbook.DeletePart(workbook.CalculationChainPart);
            workbook.Workbook.CalculationProperties = new CalculationProperties { CalculationMode = CalculateModeValues.Auto, FullCalculationOnLoad = true, ForceFullCalculation = true };
            WorkbookView? view = workbook.Workbook.BookViews?.Elements<WorkbookView>().FirstOrDefault();
            if (view is not null) view.ActiveTab = (uint)Array.FindIndex(sheets, x => x.Name == "Resumen");
            foreach (WorksheetPart worksheet in workbook.WorksheetParts)
                foreach (SheetView sheetView in worksheet.Worksheet.Descendants<SheetView>())
                    sheetView.TabSelected = ReferenceEquals(worksheet, summary);
        }
        // The bytes are read after the using block disposes the document, which writes the edits
        // into the memory stream.
        return memory.ToArray();
    }

    /// <summary>
    /// Dates become OLE Automation serial numbers. Numeric types are written with the invariant
    /// culture, so 1.5 stays "1.5". Anything else, including null as "", becomes an inline string.
    /// </summary>
    private static Cell Cell(string address, object? value, uint style)
    {
        Cell cell = new() { CellReference = address, StyleIndex = style };
        if (value is DateTime timestamp) { cell.DataType = CellValues.Number; cell.CellValue = new CellValue(timestamp.ToOADate().ToString(CultureInfo.InvariantCulture)); }
        else if (value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal) { cell.DataType = CellValues.Number; cell.CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)); }
        else { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(value?.ToString() ?? "") { Space = SpaceProcessingModeValues.Preserve }); }
        return cell;
    }
    private static void Set(SheetData data, string address, string value)
    {
        // Throws when the template lacks the cell. RemoveAllChildren clears any previous value or
        // formula before the inline string is set.
        Cell cell = data.Descendants<Cell>().FirstOrDefault(x => x.CellReference == address) ?? throw new InvalidOperationException($"La plantilla analítica no contiene la celda {address}.");
        cell.RemoveAllChildren();
        cell.DataType = CellValues.InlineString;
        cell.InlineString = new InlineString(new Text(value) { Space = SpaceProcessingModeValues.Preserve });
    }
    private static string Letters(string reference)
    {
        // For "AB12" this returns "AB".
        return new string(reference.TakeWhile(char.IsLetter).ToArray());
    }

    private static string ColumnLetters(int column)
    {
        string result = "";
        column++;
        // Converts a zero-based index into bijective base 26. For index 44, column becomes 45; (44
        // % 26) is 18, giving 'S', and column becomes 1; then 'A' is added and column becomes 0,
        // so the result is "AS".
        while (column > 0) { result = (char)('A' + (column - 1) % 26) + result; column = (column - 1) / 26; }
        return result;
    }
}
