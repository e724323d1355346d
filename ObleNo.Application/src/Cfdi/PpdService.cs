/*
 * Runs PPD integration queries through an API client for the selected taxpayer, behind session
 * access and cloud license checks. LoadAsync fetches the parameter lists, which PpdOptions exposes
 * as uses, regimes and years per direction. QueryAsync then checks the filter, narrows those lists
 * with Select and sends a PpdRequest. Both calls capture the session revision before awaiting and
 * drop the reply as cancelled if the revision has changed since.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public sealed record PpdRequest(string? Mac, string RfcContribuyente, int Ejercicio, string TipoConsulta, olstVisorSATIngresosPpdP lst, int Periodo = 0);

public sealed class PpdOptions(olstVisorSATIngresosPpdP data)
{
    public IReadOnlyList<oSATusoCFDI> Uses => data.lstSATusoCFDI ?? [];
    public IReadOnlyList<oSATRegimenFiscal> Regimes => data.lstSATRegimenFiscal ?? [];
    /// <summary>
    /// Keeps only positive years of the given direction, de-duplicated and sorted; entries 2023, 0,
    /// 2022, 2023 give [2022, 2023].
    /// </summary>
    public IReadOnlyList<int> Years(string direction) => (data.lstEjercicioCFDI ?? [])
        .Where(x => x.Tipo == direction && x.EjercicioCFDI > 0)
        .Select(x => x.EjercicioCFDI)
        .Distinct()
        .Order()
        .ToArray();
    public olstVisorSATIngresosPpdP Select(PpdFilter filter)
    {
        // The year must be one that Years reported for the same direction, so the filter has to be
        // built from loaded options.
        if (filter.Direction is not ("Emitidos" or "Recibidos") || !Years(filter.Direction).Contains(filter.Year))
            throw new WorkflowException("Selecciona tipo de consulta y ejercicio disponibles.");
        var selection = new olstVisorSATIngresosPpdP
        {
            lstSATusoCFDI = [.. Uses.Where(x => filter.Uses is not { Count: > 0 } || filter.Uses.Contains(x.Filtro))],
            lstSATRegimenFiscal = [.. Regimes.Where(x => filter.Regimes is not { Count: > 0 } || filter.Regimes.Contains(x.Filtro))]
        };
        // The combo placeholder text counts as no RFC, giving an empty RFC list.
        selection.lstVisorIngresosRfc = string.IsNullOrEmpty(filter.Rfc) || filter.Rfc == "Filtrar RFC…" ? [] : [new() { Rfc = filter.Rfc }];
        return selection;
    }
}

/// <summary>API orchestration for PPD/integration queries.</summary>
public sealed class PpdService(IPpdApiClient api, DesktopSession session)
{
    (FiscalParametersRequest Request, long Revision) Context()
    {
        session.RequireAccess();
        LicenseAccessPolicy.RequireCloud(session, "Integración PPD");
        var device = session.DeviceId;
        // The revision snapshot taken here is what Result later compares against.
        var rfc = session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente."); return (new(device, rfc), session.Revision);
    }
    T Result<T>(ApiReply<T> reply, long revision, CancellationToken ct) where T : new()
    {
        // A revision change during the await means the reply belongs to an outdated session state,
        // so it is treated as cancellation rather than returned.
        ct.ThrowIfCancellationRequested(); session.RequireAccess(); if (revision != session.Revision) throw new OperationCanceledException(ct);
        if (reply.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo completar la consulta de integración PPD.");
        // A successful reply with no data yields a default instance instead of null.
        return reply.Dato ?? new T();
    }
    public async Task<PpdOptions> LoadAsync(CancellationToken ct)
    {
        var context = Context();
        var reply = await api.ParametersAsync(context.Request, ct);
        return new PpdOptions(Result(reply, context.Revision, ct));
    }
    public async Task<PpdResult> QueryAsync(PpdFilter filter, PpdOptions options, CancellationToken ct)
    {
        var context = Context();
        // Period must be 0 to 12, where 0 matches the PpdRequest default.
        if (filter.Period is < 0 or > 12) throw new WorkflowException("Selecciona un período válido.");
        var request = new PpdRequest(
            context.Request.Mac,
            context.Request.RfcContribuyente,
            filter.Year,
            filter.Direction,
            options.Select(filter),
            filter.Period);
        var reply = await api.QueryAsync(request, ct);
        return new PpdResult(Result(reply, context.Revision, ct), filter);
    }
    public static CalnoTia.VisorCFDI.oVisorCfdiCancelados Document(olstVisorSATInresosPPDR row, string direction) => new()
    {
        UUID = row.UUID,
        Ejercicio = row.EjercicioCFDI,
        Periodo = row.PeriodoCFDI,
        EfectoComprobante = row.TipoDeComprobante,
        Tipo = direction
    };
}
