/*
 * Runs the CFDI status queries for the session's selected taxpayer through an API client. Each
 * public method first takes a context: it checks access and the cloud license, then reads the
 * taxpayer RFC and the session revision. After the API call returns, it checks the same things
 * again. If the revision changed during the call, the result is discarded, so data for a previous
 * context is never returned. A non-OK API status becomes a WorkflowException carrying a
 * user-facing message.
 */
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public sealed class CfdiStatusService
{
    private readonly ICfdiStatusApiClient api;
    private readonly DesktopSession session;

    public CfdiStatusService(ICfdiStatusApiClient api, DesktopSession session)
    {
        this.api = api;
        this.session = session;
    }

    public async Task<IReadOnlyList<int>> LoadYearsAsync(CancellationToken ct)
    {
        var context = Context();
        var r = await api.ParametersAsync(new CfdiStatusParametersRequest(session.DeviceId, context.Rfc), ct);
        // This check must follow the await, because access or the session revision can change
        // while the request is in flight.
        Verify(context.Revision, ct);
        if (r.Exito != APISTATUS.OK) throw new WorkflowException("No se pudieron cargar los ejercicios del contribuyente.");
        // Repeated years collapse to one, and a null payload or list gives an empty array instead
        // of an exception.
        return r.Dato?.lstEjercicioCFDI?.Select(x => x.Ejercicio).Distinct().ToArray() ?? Array.Empty<int>();
    }

    public async Task<CfdiStatusResult> QueryAsync(StatusFilter filter, CancellationToken ct)
    {
        var context = Context();
        if (filter.Year <= 0) throw new WorkflowException("Selecciona un ejercicio.");
        // Period 0 passes this check along with 1 to 12, and QueryPendingAsync itself sends 0.
        if (filter.Period is < 0 or > 12) throw new WorkflowException("Selecciona un período válido.");
        if (filter.Status is not ("Vigentes" or "Cancelados")) throw new WorkflowException("Selecciona un estatus válido.");
        if (string.IsNullOrWhiteSpace(filter.Process)) throw new WorkflowException("Selecciona el proceso de cancelación.");
        var r = await api.QueryAsync(new CfdiStatusRequest(session.DeviceId, context.Rfc, filter.Year, filter.Status, filter.Process, filter.Period), ct);
        Verify(context.Revision, ct);
        if (r.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo completar la consulta de estatus.");
        return new CfdiStatusResult(r.Dato ?? [], filter);
    }

    public async Task<IReadOnlyList<oVisorCfdiCancelados>> QueryPendingAsync(int year, CancellationToken ct)
    {
        var context = Context();
        if (year <= 0) throw new WorkflowException("Selecciona un ejercicio.");
        // Only the year comes from the caller; status, process and period are fixed here.
        var reply = await api.QueryPendientesAsync(new CfdiStatusRequest(session.DeviceId, context.Rfc, year, "Vigentes", "Todos", 0), ct);
        Verify(context.Revision, ct);
        if (reply.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo completar la consulta de XML pendientes.");
        return reply.Dato ?? [];
    }

    private (string Rfc, long Revision) Context()
    {
        session.RequireAccess();
        LicenseAccessPolicy.RequireCloud(session, "Visor CFDI(s) · Estatus");
        // The RFC and the revision are read together, so Verify later compares against the
        // revision that matches this RFC.
        return session.SelectedTaxpayer?.Rfc is { } rfc ? (rfc, session.Revision) : throw new WorkflowException("Selecciona un contribuyente.");
    }

    private void Verify(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // Thrown as cancellation rather than WorkflowException, so callers can treat a stale
        // result like an aborted query.
        if (revision != session.Revision) throw new OperationCanceledException("El contexto de la consulta cambió.", ct);
    }
}
