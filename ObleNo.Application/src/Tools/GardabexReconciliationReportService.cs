/*
 * Exports accounting reconciliation rows for the selected taxpayer to an Excel file. It checks
 * access and inputs, builds the workbook bytes on the thread pool, re-checks the session, and then
 * saves the bytes under a name built from the taxpayer, year and period.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;

namespace ObleNo.Application.Tools;

public sealed class GardabexReconciliationReportService(
    IGardabexAnalyticalWriter writer,
    IReportFileService files,
    DesktopSession session)
{
    public async Task<string> ExportAccountingAsync(
        IReadOnlyList<GardabexAccountingResultRow> rows,
        int year,
        int period,
        CancellationToken ct)
    {
        session.RequireAccess();
        var taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        if (year <= 0 || period is < 1 or > 12)
            throw new WorkflowException("Selecciona un ejercicio y período válidos.");
        if (rows.Count == 0)
            throw new WorkflowException("No hay información de Contabilidad / SAT para exportar.");

        // The revision is captured before the write so it can be compared once the workbook is
        // built.
        var revision = session.Revision;
        var bytes = await Task.Run(() => writer.Write(rows, taxpayer, ct), ct);
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // If the revision changed while the workbook was being built, the export is abandoned as
        // cancelled instead of being saved.
        if (revision != session.Revision) throw new OperationCanceledException(ct);

        // The period is padded to two digits, so period 3 gives a name ending in _03.xlsx.
        var fileName = $"{taxpayer.Rfc}_BrareNor_ConciliacionVentas_Contabilidad_SAT_{year}_{period:00}.xlsx";
        return await files.SaveExcelAsync(fileName, bytes, ct);
    }
}
