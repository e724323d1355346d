/*
 * Turns a PayrollResult into Excel exports. The integration grid goes through the shared grid
 * exporter. The analytical workbook is written on a worker thread and saved under a name built
 * from RFC, direction, year and period.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Access;

namespace ObleNo.Application.Cfdi;

public sealed class PayrollReportService(
    GridReportService grid,
    IPayrollAnalyticalWriter writer,
    IReportFileService files,
    DesktopSession session)
{
    public Task<string> IntegrationAsync(PayrollResult result, CancellationToken ct = default) =>
        grid.ExportAsync(result.Rows, result.IntegrationColumns,
            $"Nómina Integración {result.Filter.Direction} {result.Filter.Year}", ct);

    public async Task<string> AnalyticalAsync(PayrollResult result, int? month, CancellationToken ct = default)
    {
        session.RequireAccess();
        var taxpayer = session.SelectedTaxpayer
            ?? throw new WorkflowException("Selecciona un contribuyente.");
        var revision = session.Revision;
        // A null month means the whole year; any other value must be 1 to 12.
        if (month is < 1 or > 12)
        {
            throw new WorkflowException("Período no válido.");
        }

        var rows = result.Analysis(month);
        if (rows.Count == 0)
        {
            throw new WorkflowException("No hay datos de analítica para el período seleccionado.");
        }

        // The revision is captured before the write. If the session revision changes meanwhile,
        // the bytes are discarded as a cancellation instead of being saved.
        var bytes = await Task.Run(() => writer.Write(rows, taxpayer, ct), ct);
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision)
        {
            throw new OperationCanceledException(ct);
        }

        // For example, month 3 gives "Mes03" and null gives "Ejercicio".
        var period = month is null ? "Ejercicio" : $"Mes{month:00}";
        return await files.SaveExcelAsync(
            $"{taxpayer.Rfc}_Nómina_Analítica_{result.Filter.Direction}_{result.Filter.Year}_{period}.xlsx",
            bytes, ct);
    }
}
