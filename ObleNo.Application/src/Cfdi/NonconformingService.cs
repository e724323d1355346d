/*
 * Loads the parameter rows for non-conforming CFDI and derives cascading choices from them:
 * direction, then year, then month, then voucher type. It validates a filter against those choices
 * and sends the query. Every choice comes from the same loaded rows, so each level depends on the
 * selections above it. Results that arrive after the session revision has changed are thrown as
 * cancellation instead of being returned.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;
namespace ObleNo.Application.Cfdi;

public sealed class NonconformingOptions(IReadOnlyList<oVisorCFDINoConformesGuiaSATP> rows) {
    public IReadOnlyList<string> Directions => rows.Select(x => x.Tipo).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Order().ToArray();
    public IReadOnlyList<int> Years(string direction) => rows.Where(x => x.Tipo == direction && x.EjercicioCFDI > 0).Select(x => x.EjercicioCFDI).Distinct().Order().ToArray();
    public IReadOnlyList<int> Months(NonconformingFilter filter) => rows.Where(x => x.Tipo == filter.Direction && x.EjercicioCFDI == filter.Year && x.PeriodoCFDI is >= 1 and <= 12).Select(x => x.PeriodoCFDI).Distinct().Order().ToArray();
    public IReadOnlyList<string> Effects(NonconformingFilter filter) => rows.Where(x => x.Tipo == filter.Direction && x.EjercicioCFDI == filter.Year && (filter.Month == 0 || x.PeriodoCFDI == filter.Month)).Select(x => x.TipoDeComprobante).Where(x => !string.IsNullOrWhiteSpace(x) && x != "Todos").Distinct().Order().ToArray();
    /// <summary>
    /// Checks follow cascade order, so the reported error is the highest selection that is not
    /// available. Month 0 skips the period check.
    /// </summary>
    public void Validate(NonconformingFilter filter) {
        if (!Directions.Contains(filter.Direction) || !Years(filter.Direction).Contains(filter.Year)) throw new ObleNo.Application.Access.WorkflowException("Selecciona un tipo de consulta y ejercicio disponibles.");
        if (filter.Month != 0 && !Months(filter).Contains(filter.Month)) throw new ObleNo.Application.Access.WorkflowException("Selecciona un período disponible.");
        if (filter.Effect != "Todos" && !Effects(filter).Contains(filter.Effect)) throw new ObleNo.Application.Access.WorkflowException("Selecciona un tipo de comprobante disponible.");
    }
}

public sealed class NonconformingService(INonconformingApiClient api, ObleNo.Application.Access.DesktopSession session) {
    private (ObleNo.Contracts.FiscalParametersRequest Request, long Revision) Context() {
        // Only a Cloud license passes here. The revision is captured before any await so that
        // Result can detect a context change.
        session.RequireAccess(); ObleNo.Application.Access.LicenseAccessPolicy.RequireCloud(session, "CFDI no conformes");
        var mac = session.DeviceId; var rfc = session.SelectedTaxpayer?.Rfc ?? throw new ObleNo.Application.Access.WorkflowException("Selecciona un contribuyente.");
        return (new(mac, rfc), session.Revision);
    }
    /// <summary>
    /// A null payload becomes an empty list.
    /// </summary>
    private IReadOnlyList<T> Result<T>(ObleNo.Contracts.ApiReply<List<T>> reply, long revision, CancellationToken ct) { ct.ThrowIfCancellationRequested(); session.RequireAccess(); if (revision != session.Revision) throw new OperationCanceledException(ct); if (reply.Exito != APISTATUS.OK) throw new ObleNo.Application.Access.WorkflowException("La API no pudo completar la consulta de CFDI no conformes."); return reply.Dato ?? []; }
    public async Task<NonconformingOptions> LoadAsync(CancellationToken ct) { var c = Context(); return new(Result(await api.ParametersAsync(c.Request, ct), c.Revision, ct)); }
    public async Task<IReadOnlyList<oVisorCFDINoConformesGuiaSATR>> QueryAsync(NonconformingFilter filter, NonconformingOptions options, CancellationToken ct) {
        var c = Context(); options.Validate(filter); var effects = filter.Effect == "Todos" ? new[] { "I", "E", "P", "N" } : new[] { filter.Effect };
        var request = new NonconformingRequest(c.Request.Mac, c.Request.RfcContribuyente, filter.Year, filter.Month, filter.Direction, effects.Select(effect => new lstSATtipoDeComprobante { TipoDeComprobante = effect }).ToArray());
        return Result(await api.QueryAsync(request, ct), c.Revision, ct);
    }
    /// <summary>
    /// Clientes or E becomes Emitidos, and Proveedores or R becomes Recibidos. Any other direction
    /// text passes through unchanged.
    /// </summary>
    public static oVisorCfdiCancelados Document(oVisorCFDINoConformesGuiaSATR row, string direction) => new() { UUID = row.UUID, Tipo = direction switch { "Clientes" or "E" => "Emitidos", "Proveedores" or "R" => "Recibidos", _ => direction }, Ejercicio = row.EjercicioCFDI, Periodo = row.PeriodoCFDI, EfectoComprobante = row.TipoDeComprobante };
}
