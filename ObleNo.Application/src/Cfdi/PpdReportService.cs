/*
 * Exports a PPD query result as a grid file of integration rows or of balances, or as an
 * analytical Excel workbook written by the injected writer and saved under the taxpayer's RFC.
 * Access, a selected taxpayer and a non-empty result are required first.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Access;
namespace ObleNo.Application.Cfdi;
public sealed class PpdReportService
{
    GridReportService grid; IPpdAnalyticalWriter writer; IReportFileService files; DesktopSession session;
    public PpdReportService(GridReportService grid, IPpdAnalyticalWriter writer, IReportFileService files, DesktopSession session)
    { this.grid = grid; this.writer = writer; this.files = files; this.session = session; }
    public async Task<string> ExportAsync(PpdResult result, PpdExportKind kind, CancellationToken ct)
    {
        session.RequireAccess();
        var taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        // This revision is compared after the background write, so a session change during that
        // write cancels the save instead of storing a workbook built for an earlier session state.
        var revision = session.Revision;
        if (result.Rows.Count == 0) throw new WorkflowException("Realiza una consulta con resultados primero.");
        var title = $"Integración PPD {result.Filter.Direction} {result.Filter.Year}";
        if (kind == PpdExportKind.Integration)
            return await grid.ExportAsync(result.Rows, Columns<olstVisorSATInresosPPDR>(), title, ct);
        if (kind == PpdExportKind.Balances)
            return await grid.ExportAsync(result.Balances, Columns<olstVisorSATInresosPPDSaldosR>(), title + " Saldos", ct);
        // The writer runs on the thread pool; once it returns, cancellation and access are checked
        // again before saving.
        var bytes = await Task.Run(() => writer.Write(result.Rows, result.Filter.Direction, taxpayer, ct), ct);
        ct.ThrowIfCancellationRequested(); session.RequireAccess(); if (session.Revision != revision) throw new OperationCanceledException(ct);
        return await files.SaveExcelAsync($"{taxpayer.Rfc}_PPD_Analítica_{result.Filter.Direction}_{result.Filter.Year}.xlsx", bytes, ct);
    }
    /// <summary>
    /// Grid columns are every public property name except the two ID fields CfdiDO and CfdiDR.
    /// </summary>
    static IReadOnlyList<string> Columns<T>() => typeof(T).GetProperties().Where(p => p.Name is not ("CfdiDO" or "CfdiDR")).Select(p => p.Name).ToArray();
}
