/*
 * Loads filter parameters and queries related documents through the API client, with session
 * checks around each call. Context checks access and the cloud license, requires a selected
 * taxpayer, and captures the session revision before the request is sent. After the await, Result
 * checks cancellation, access and the revision again. A reply that arrives after the session
 * changed is therefore treated as cancelled. QueryAsync needs the options returned by LoadAsync to
 * validate its filter.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public sealed class RelatedDocumentsService
{
    private IRelatedDocumentsApiClient _api;
    private Access.DesktopSession _session;
    public RelatedDocumentsService(IRelatedDocumentsApiClient api, Access.DesktopSession session) { _api = api; _session = session; }
    /// <summary>
    /// A missing taxpayer stops the call before any request is sent.
    /// </summary>
    private (FiscalParametersRequest Request, long Revision) Context() { _session.RequireAccess(); ObleNo.Application.Access.LicenseAccessPolicy.RequireCloud(_session, "Documentos relacionados"); var device = _session.DeviceId; var rfc = _session.SelectedTaxpayer?.Rfc ?? throw new Access.WorkflowException("Selecciona un contribuyente."); return (new FiscalParametersRequest(device, rfc), _session.Revision); }
    private IReadOnlyList<T> Result<T>(ApiReply<List<T>> reply, long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested(); _session.RequireAccess();
        // If the revision was 5 when the request was sent and is 6 on reply, the reply is dropped
        // as a cancellation.
        if (revision != _session.Revision) throw new OperationCanceledException(ct);
        if (reply.Exito != APISTATUS.OK) throw new Access.WorkflowException("La API no pudo completar la consulta de documentos relacionados.");
        // A successful reply with null data yields an empty list.
        return reply.Dato ?? new List<T>();
    }
    public async Task<RelatedDocumentsOptions> LoadAsync(CancellationToken ct) { var (request, revision) = Context(); var reply = await _api.ParametersAsync(request, ct); return new(Result(reply, revision, ct)); }
    public async Task<IReadOnlyList<oVisorCfdiDocumentosRelacionados>> QueryAsync(RelatedDocumentsFilter filter, RelatedDocumentsOptions options, CancellationToken ct)
    {
        var (request, revision) = Context(); options.Validate(filter);
        var effects = filter.Effect == "Todos" ? new[] { "I", "E", "P", "N" } : new[] { filter.Effect };
        // A Month of 0 is passed through unchanged as Periodo.
        var query = new RelatedDocumentsRequest(request.Mac, request.RfcContribuyente, filter.Year, filter.Month, filter.Direction, effects.Select(effect => new lstSATtipoDeComprobante { TipoDeComprobante = effect }).ToArray());
        var reply = await _api.QueryAsync(query, ct); return Result(reply, revision, ct);
    }
    /// <summary>
    /// Builds an oVisorCfdiCancelados from a row. "E" or "Clientes" map to "Emitidos", "R" or
    /// "Proveedores" map to "Recibidos", and any other direction passes through as is.
    /// </summary>
    public static oVisorCfdiCancelados Document(oVisorCfdiDocumentosRelacionados row, string direction) => new()
    {
        UUID = row.UUID, Ejercicio = row.EjercicioCFDI, Periodo = row.PeriodoCFDI, EfectoComprobante = row.TipoDeComprobante,
        Tipo = direction switch { "E" or "Clientes" => "Emitidos", "R" or "Proveedores" => "Recibidos", _ => direction }
    };
}
