/*
 * Writes Excel workbooks through the report services and their writers, then opens the saved files
 * and checks cell texts by address. The constructor registers each service with its writer and
 * sends saves to a temp folder of this instance. It also starts a session with taxpayer 7
 * selected, and that taxpayer's RFC and name head the file names and the reports. Read turns one
 * sheet into a map from cell reference to text, and Column finds a header's letters in row 1.
 * Workbook builds the input files for GardabexWorkbookReader. xUnit creates a new instance for
 * each test, so each test gets its own folder and provider, and Dispose removes both.
 */
using CalnoTia.Objetos.Licencias;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Tools;
using ObleNo.LocalServices;

namespace ObleNo.Tests;

/// <summary>
/// The Excel writers of ObleNo.LocalServices behind the report services of ObleNo.Application, joined as App.xaml.cs joins them.
/// Only the save dialog (WindowsReportFileService, WPF) is replaced: saves go to a temp folder.
/// </summary>
public sealed class LocalServicesTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits without hyphens, so no other instance gets this
    /// folder name.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "oblenotests-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider services;

    public LocalServicesTests()
    {
        var collection = new ServiceCollection();
        collection.AddSingleton<DesktopSession>();
        collection.AddTransient<GridReportService>();
        collection.AddTransient<UuidReportService>();
        // Both writer interfaces map to UuidReportWriter, but as two registrations, so each gets
        // its own singleton instance.
        collection.AddSingleton<IGridReportWriter, UuidReportWriter>();
        collection.AddSingleton<IUuidReportWriter, UuidReportWriter>();
        collection.AddTransient<PayrollReportService>();
        collection.AddSingleton<IPayrollAnalyticalWriter, PayrollAnalyticalWriter>();
        collection.AddTransient<PpdReportService>();
        collection.AddSingleton<IPpdAnalyticalWriter, PpdAnalyticalWriter>();
        collection.AddTransient<GardabexReconciliationReportService>();
        collection.AddSingleton<IGardabexAnalyticalWriter, GardabexAnalyticalWriter>();
        // Only the path is passed here; nothing is created on disk until a report is saved.
        collection.AddSingleton<IReportFileService>(new TempReportFiles(folder));
        // ValidateOnBuild checks at this point that every service's constructor dependencies are
        // registered.
        services = collection.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
        var session = services.GetRequiredService<DesktopSession>();
        session.Start("CUENTA", "usuario", "equipo-1", DateTime.Today.AddDays(30), [new Taxpayer(7, "AAA010101AAA", "Contribuyente Uno")], new oInstancia());
        // Selecting taxpayer 7 supplies the RFC AAA010101AAA and the name "Contribuyente Uno",
        // which the reports print and which start the file names.
        session.SelectTaxpayer(7);
    }

    public void Dispose()
    {
        services.Dispose();
        // The folder exists only if a test saved or wrote a file, hence the check before the
        // recursive delete.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public async Task Export_any_result_grid_to_Excel()
    {
        var rows = new[]
        {
            new oVisorCfdiCancelados { UUID = "UUID-1", Monto = 1160.5m, Estatus = "Vigente" },
            new oVisorCfdiCancelados { UUID = "UUID-2", Monto = 99m, Estatus = "Cancelado" }
        };
        // Only the UUID and Monto columns are requested, so Estatus must not appear in the grid
        // export.
        var grid = await services.GetRequiredService<GridReportService>().ExportAsync(rows, ["UUID", "Monto"], "Estatus/CFDI", default);
        var uuid = await services.GetRequiredService<UuidReportService>().ExportAsync(rows, ["Estatus", "UUID"], default);

        // The slash in the title becomes an underscore in the file name: "Estatus/CFDI" gives
        // "AAA010101AAA_Estatus_CFDI_". Cell A5 keeps the title as written.
        Assert.StartsWith(Path.Combine(folder, "AAA010101AAA_Estatus_CFDI_"), grid);
        var sheet = Read(grid, "Reporte");
        Assert.Equal("Contribuyente Uno", sheet["B1"]);
        Assert.Equal("AAA010101AAA Estatus/CFDI", sheet["A5"]);
        // Headers are on row 8 and data starts on row 9. Numbers come back as raw cell text, so
        // 1160.5m reads "1160.5" and 99m reads "99".
        Assert.Equal(["UUID", "Monto", "UUID-1", "1160.5", "UUID-2", "99"], [sheet["A8"], sheet["B8"], sheet["A9"], sheet["B9"], sheet["A10"], sheet["B10"]]);
        Assert.False(sheet.ContainsKey("C8"));
        var search = Read(uuid, "Reporte");
        // In the UUID report the columns follow the order given, Estatus then UUID, and the
        // cancelled row's values are read from row 10.
        Assert.Equal(["Estatus", "UUID", "Cancelado", "UUID-2"], [search["A8"], search["B8"], search["A10"], search["B10"]]);
    }

    [Fact]
    public async Task Rows_handed_over_as_object_are_written_with_the_columns_of_their_type()
    {
        // The array's element type is object, so columns can only be matched against each row's
        // runtime type.
        object[] rows = [new olstVisorSATIngresosRDetalle { UUID = "I-1", SubTotal = 1000m }, new olstVisorSATIngresosRDetalle { UUID = "I-2" }];
        // Every public property except Id becomes a requested column, in reflection order.
        var columns = typeof(olstVisorSATIngresosRDetalle).GetProperties().Where(x => x.Name != "Id").Select(x => x.Name).ToArray();

        var path = await services.GetRequiredService<GridReportService>().ExportAsync(rows, columns, "Integración IVA", default);

        var sheet = Read(path, "Reporte");
        // SubTotal's column is found from its header text, which must occur only once in the
        // sheet. The row digit is stripped and 9 is appended, so a header at "K8" gives the data
        // cell "K9". This works only because the header row 8 is a single digit.
        Assert.Equal(["UUID", "I-1", "1000"], [sheet["A8"], sheet["A9"], sheet[sheet.Single(x => x.Value == "SubTotal").Key[..^1] + "9"]]);
    }

    [Fact]
    public async Task Payroll_analytical_workbook_fills_its_template()
    {
        var rows = new List<olstVisorSATNominasD>
        {
            new() { NominaEjercicioPago = 2024, NominaPeriodoPago = 1, UUID = "N-1", Grupo = "Percepciones", SubGrupo = "Sueldos", ClaveSatTipo = "001", NominaConcepto = "Sueldo", Importe = 1500m },
            new() { NominaEjercicioPago = 2024, NominaPeriodoPago = 2, UUID = "N-2", Grupo = "Percepciones", SubGrupo = "Sueldos", ClaveSatTipo = "001", NominaConcepto = "Sueldo", Importe = 1700m }
        };
        var result = new PayrollResult(new lstVisorSATNominasR { olstVisorSATNominasAnalitica = rows }, new PayrollFilter("Emitidos", 2024));

        var path = await services.GetRequiredService<PayrollReportService>().AnalyticalAsync(result, null);

        Assert.EndsWith("AAA010101AAA_Nómina_Analítica_Emitidos_2024_Ejercicio.xlsx", path);
        var data = Read(path, "Integración");
        // On the Integración sheet, headers are on row 1, so the second payroll row, N-2, lands on
        // row 3.
        Assert.Equal(["N-2", "1700"], [data[Column(data, "UUID") + "3"], data[Column(data, "Importe") + "3"]]);
        var summary = Read(path, "Resumen");
        // Both rows share the concept Sueldo, so the summary adds them: 1500 + 1700 = 3200 in H10.
        Assert.Equal(["Contribuyente Uno", "AAA010101AAA", "Sueldo", "3200"], [summary["B1"], summary["B3"], summary["E10"], summary["H10"]]);
    }

    [Fact]
    public async Task Ppd_analytical_workbook_fills_the_template_of_each_direction()
    {
        // Each direction has its own template, so the whole export is checked once for each
        // direction.
        foreach (var direction in new[] { "Emitidos", "Recibidos" })
        {
            var data = new lstVisorSATIngresosPpdR();
            data.olstVisorSATInresosPPDR.Add(new() { UUID = "PPD-" + direction, Total = 580m, ConciliacionPPD = "Pendiente", TipoConsulta = direction });
            var result = new PpdResult(data, new PpdFilter(direction, 2024));

            var path = await services.GetRequiredService<PpdReportService>().ExportAsync(result, PpdExportKind.Analytical, default);

            Assert.EndsWith($"AAA010101AAA_PPD_Analítica_{direction}_2024.xlsx", path);
            var rows = Read(path, "Integración");
            Assert.Equal(["PPD-" + direction, "580", direction], [rows[Column(rows, "UUID") + "2"], rows[Column(rows, "Total") + "2"], rows[Column(rows, "TipoConsulta") + "2"]]);
            // Each direction's workbook also has a ConciliaciónPorUUID sheet with the RFC in B3.
            Assert.Equal("AAA010101AAA", Read(path, "ConciliaciónPorUUID")["B3"]);
        }
    }

    [Fact]
    public async Task Gardabex_analytical_workbook_fills_its_template()
    {
        var rows = new[] { new GardabexAccountingResultRow { CuentaContable = "1105-001-000", UUID = "G-1", Debe = 116m, FechaContable = new DateTime(2024, 3, 15) } };

        var path = await services.GetRequiredService<GardabexReconciliationReportService>().ExportAccountingAsync(rows, 2024, 3, default);

        // Year 2024 and month 3 give the suffix "_2024_03", with the month padded to two digits.
        Assert.EndsWith("AAA010101AAA_BrareNor_ConciliacionVentas_Contabilidad_SAT_2024_03.xlsx", path);
        var data = Read(path, "Integración");
        // The date is written as its serial day number: 1 January 2024 is 45292, and 15 March is
        // 74 days later, which gives 45366.
        Assert.Equal(["1105-001-000", "116", "G-1", "45366"], [data[Column(data, "CuentaContable") + "2"], data[Column(data, "Debe") + "2"], data[Column(data, "UUID") + "2"], data[Column(data, "FechaContable") + "2"]]);
        Assert.Equal("Contribuyente Uno", Read(path, "Resumen")["B1"]);
    }

    [Fact]
    public void Gardabex_workbook_reader_reads_sales_and_ledger()
    {
        // The input is built by Workbook rather than by a report service, so the reader is checked
        // against plain text cells.
        var path = Path.Combine(folder, "conciliacion.xlsx");
        Directory.CreateDirectory(folder);
        // Empty strings produce no cell at all. The second column of the ExpVentas data row, its
        // last column, and the first cell of the AuxConta account row are absent from the sheet
        // rather than blank.
        Workbook(path,
            ("ExpVentas", [
                ["Movimiento", "", "Mov", "MovID", "FechaEmision", "Cliente", "Sucursal", "Almacen", "SubTotal", "Impuestos", "Total"],
                ["Factura F-77", "", "Factura", "F-77", "2024-03-15", "Público", "2", "ALM1", "100", "16", "116", "P-1", "1", "CONCLUIDO", "UUID-77", "AG", "US", "2024-03-16", "NO", "Venta", "R-1", ""]]),
            ("AuxConta", [
                ["", "1105-001-000", "Clientes nacionales"],
                ["3", "CC01", "P-100", "Venta mostrador", "VTAS", "Factura", "F-77", "", "1", "2024-03-15", "116", "0"]]));

        var data = new GardabexWorkbookReader().Read(path, "AAA010101AAA", default);

        var sale = Assert.Single(data.Sales);
        // Every value arrives as shared-string text; the reader turns "116" into 116d and takes
        // period 3 and GeneraPoliza 1 from this row.
        Assert.Equal(("UUID-77", 116d, 3, 1), (sale.UUID, sale.Total, sale.Periodo, sale.GeneraPoliza));
        var entry = Assert.Single(data.Accounting);
        // No cell holds "Pesos", and the account number and its description come from the AuxConta
        // row above the entry.
        Assert.Equal(("1105-001-000", "Clientes nacionales", "Factura F-77", "Pesos", 116d, 3), (entry.CuentaContable, entry.Descripcion, entry.Movimiento, entry.Moneda, entry.Debe, entry.Sucursal));
    }

    [Fact]
    public void Gardabex_workbook_reader_reports_a_missing_sheet()
    {
        var path = Path.Combine(folder, "sin-auxconta.xlsx");
        Directory.CreateDirectory(folder);
        // The workbook has only ExpVentas, with a single header cell, so AuxConta is the sheet the
        // reader cannot find.
        Workbook(path, ("ExpVentas", [["Movimiento"]]));

        var error = Assert.Throws<WorkflowException>(() => new GardabexWorkbookReader().Read(path, "AAA010101AAA", default));

        Assert.Equal("No se encontró la hoja 'AuxConta' en el archivo Excel.", error.Message);
    }

    /// <summary>
    /// Cell texts of one sheet by address; the file must open as a spreadsheet package.
    /// </summary>
    private static Dictionary<string, string> Read(string path, string sheetName)
    {
        // The package is opened read-only.
        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart!;
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().Single(x => x.Name == sheetName);
        var shared = workbook.SharedStringTablePart?.SharedStringTable;
        // Inline strings give their own text, and shared strings are looked up by index in the
        // shared table. Any other cell gives its raw value text, or "" when it has none. Two cells
        // with the same reference would make ToDictionary throw.
        return ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet.Descendants<Cell>().ToDictionary(
            x => x.CellReference!.Value!,
            x => x.DataType?.Value == CellValues.InlineString ? x.InlineString!.InnerText
                : x.DataType?.Value == CellValues.SharedString ? shared!.ElementAt(int.Parse(x.CellValue!.Text)).InnerText
                : x.CellValue?.Text ?? "");
    }

    /// <summary>
    /// Letters of the column whose header (row 1) is the given name.
    /// </summary>
    private static string Column(Dictionary<string, string> sheet, string header) =>
        sheet.Single(x => x.Value == header && x.Key.EndsWith('1') && !char.IsDigit(x.Key[^2])).Key[..^1];

    /// <summary>
    /// Writes a workbook whose cells are shared strings, as a spreadsheet app saves typed text.
    /// </summary>
    private static void Workbook(string path, params (string Name, string[][] Rows)[] sheets)
    {
        using var document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook(new Sheets());
        // Each nonempty text gets its own shared string entry, duplicates included, and its cell
        // stores that entry's index.
        var shared = workbook.AddNewPart<SharedStringTablePart>();
        shared.SharedStringTable = new SharedStringTable();
        foreach (var (name, rows) in sheets)
        {
            var part = workbook.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            for (var r = 0; r < rows.Length; r++)
            {
                // Row indexes start at 1, so rows[0] becomes row 1.
                var row = new Row { RowIndex = (uint)r + 1 };
                for (var c = 0; c < rows[r].Length; c++)
                {
                    // Skipping empty strings is what leaves gaps in a row instead of blank cells.
                    if (rows[r][c].Length == 0) continue;
                    shared.SharedStringTable.Append(new SharedStringItem(new Text(rows[r][c])));
                    // The column letter is 'A' plus the index, which holds only for the first 26
                    // columns; the widest row here has 22, up to V. Count - 1 is the index of the
                    // item just appended.
                    row.Append(new Cell { CellReference = (char)('A' + c) + (r + 1).ToString(), DataType = CellValues.SharedString, CellValue = new CellValue(shared.SharedStringTable.ChildElements.Count - 1) });
                }
                data.Append(row);
            }
            part.Worksheet = new Worksheet(data);
            // SheetId is counted before the append, so the sheets get ids 1, 2, … in order.
            workbook.Workbook.Sheets!.Append(new Sheet { Name = name, SheetId = (uint)workbook.Workbook.Sheets.ChildElements.Count + 1, Id = workbook.GetIdOfPart(part) });
        }
    }

    /// <summary>
    /// Stands in for WindowsReportFileService (ObleNo, a WPF save dialog): saves with the project's
    /// ReportFileStore into the test's folder.
    /// </summary>
    private sealed class TempReportFiles(string folder) : IReportFileService
    {
        /// <summary>
        /// The returned path is what the report services hand back and what the tests open.
        /// </summary>
        public async Task<string?> SaveExcelAsync(string suggestedName, byte[] data, CancellationToken ct) =>
            await new ReportFileStore(folder).SaveAsync(suggestedName, data, ct);
    }
}
