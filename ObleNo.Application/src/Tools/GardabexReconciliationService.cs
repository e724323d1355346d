/*
 * Calls the reconciliation API for the selected taxpayer to list available periods, fetch
 * reconciliation data, and upload sales and accounting rows read from a picked XLSX workbook. Each
 * public method captures the device id, RFC and session revision through Context before awaiting.
 * It then calls Validate after the API reply and before using it, so a cancelled token, a failed
 * access check or a changed revision discards the reply. Replies without an OK status are turned
 * into WorkflowException by EnsureSuccess.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Files;
using ObleNo.Contracts;

namespace ObleNo.Application.Tools;

public sealed class GardabexReconciliationService(
    IGardabexReconciliationApiClient api,
    IGardabexWorkbookReader workbook,
    IFilePickerService picker,
    DesktopSession session)
{
    public async Task<IReadOnlyList<GardabexReconciliationParameter>> LoadParametersAsync(CancellationToken ct)
    {
        var context = Context();
        var reply = await api.LoadParametersAsync(new GardabexParametersRequest(context.DeviceId, context.Rfc), ct);
        Validate(context.Revision, ct);
        EnsureSuccess(reply.Exito, reply.Mensaje, "No fue posible cargar los periodos disponibles.");
        // A successful reply with no data yields an empty list rather than null.
        return reply.Dato ?? [];
    }

    public async Task<GardabexReconciliationData> QueryAsync(int year, int period, CancellationToken ct)
    {
        // The year must be positive and the period must be from 1 to 12; this is checked before
        // any session or API call.
        if (year <= 0 || period is < 1 or > 12)
            throw new WorkflowException("Selecciona un ejercicio y periodo válidos.");

        var context = Context();
        ApiReply<GardabexReconciliationData> reply = await api.QueryAsync(
            new GardabexQueryRequest(context.DeviceId, context.Rfc, year, period), ct);
        Validate(context.Revision, ct);
        EnsureSuccess(reply.Exito, reply.Mensaje, "No fue posible consultar la conciliación.");
        return reply.Dato ?? new GardabexReconciliationData();
    }

    public async Task<GardabexImportResult?> PickAndImportAsync(CancellationToken ct)
    {
        var context = Context();
        var path = await picker.PickAsync(new FilePickerRequest(
            "Seleccione el archivo de ventas y contabilidad",
            "Libro de Excel (*.xlsx;*.xls)|*.xlsx;*.xls"), ct);
        // A null path ends the import with a null result and no error.
        if (path is null) return null;
        // The picker filter also lists .xls files, but only .xlsx passes this case-insensitive
        // check.
        if (!Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new WorkflowException("El importador requiere un archivo XLSX con las hojas ExpVentas y AuxConta.");

        // Reading runs on the thread pool with the taxpayer RFC. Both sheets must then hold at
        // least one row, or nothing is sent.
        var data = await Task.Run(() => workbook.Read(path, context.Rfc, ct), ct);
        if (data.Sales.Count == 0) throw new WorkflowException("La hoja ExpVentas no contiene registros para importar.");
        if (data.Accounting.Count == 0) throw new WorkflowException("La hoja AuxConta no contiene registros para importar.");

        // The rows are copied into new lists for the request; the reply status is checked only
        // after Validate confirms the session is unchanged.
        ApiReply<object> reply = await api.ImportAsync(new GardabexImportRequest(
            context.DeviceId, context.Rfc, data.Sales.ToList(), data.Accounting.ToList()), ct);
        Validate(context.Revision, ct);
        EnsureSuccess(reply.Exito, reply.Mensaje, "La API no pudo importar la información de conciliación.");

        return new GardabexImportResult(
            Path.GetFileName(path),
            data.Sales.Count,
            data.Accounting.Count,
            string.IsNullOrWhiteSpace(reply.Mensaje) ? "Información importada correctamente." : reply.Mensaje);
    }

    /// <summary>
    /// Runs the access check and requires a selected taxpayer; the returned revision is the
    /// baseline that Validate compares against.
    /// </summary>
    private (string DeviceId, string Rfc, long Revision) Context()
    {
        session.RequireAccess();
        var rfc = session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente.");
        return (session.DeviceId, rfc, session.Revision);
    }

    private void Validate(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // A revision change surfaces as cancellation rather than as a workflow error.
        if (session.Revision != revision) throw new OperationCanceledException(ct);
    }

    private static void EnsureSuccess(int success, string? message, string fallback)
    {
        // Any status other than APISTATUS.OK fails, using the API message when it is not blank and
        // the fallback otherwise.
        if (success != APISTATUS.OK) throw new WorkflowException(string.IsNullOrWhiteSpace(message) ? fallback : message);
    }
}
