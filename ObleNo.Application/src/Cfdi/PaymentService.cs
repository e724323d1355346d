/*
 * Runs the payment viewer: loads catalog options for the current session's taxpayer, then queries
 * payments with a filter. PaymentService.Context checks access and license and captures the
 * session revision before any await. Result rechecks that revision after the call, so a reply that
 * arrives after the session changed is dropped as cancelled. PaymentOptions narrows the loaded
 * catalogs to the user's selections and rejects unavailable direction/year pairs. Static helpers
 * map a detail row into viewer and preview documents.
 */
using ObleNo.Contracts;
namespace ObleNo.Application.Cfdi;
public sealed record PaymentRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo, string TipoConsulta, CalnoTia.Objetos.VisorSAT.olstVisorSATPagos lst);
public sealed class PaymentOptions
{
    /// <summary>
    /// The parameters reply from LoadAsync; any of its lists may be null, and the properties below
    /// turn null into empty.
    /// </summary>
    CalnoTia.Objetos.VisorSAT.olstVisorSATPagos data;
    public PaymentOptions(CalnoTia.Objetos.VisorSAT.olstVisorSATPagos data) => this.data = data;
    public IReadOnlyList<CalnoTia.Objetos.VisorSAT.oSATFormaPago> Forms => data.lstSATFormaPago ?? [];
    public IReadOnlyList<CalnoTia.Objetos.VisorSAT.oSATusoCFDI> Uses => data.lstSATusoCFDI ?? [];
    public IReadOnlyList<CalnoTia.Objetos.VisorSAT.oSATRegimenFiscal> Regimes => data.lstSATRegimenFiscal ?? [];
    /// <summary>
    /// Years recorded for the given direction, positive only, without duplicates, in ascending
    /// order.
    /// </summary>
    public IReadOnlyList<int> Years(string direction) => (data.lstEjercicioCFDI ?? []).Where(x => x.Tipo == direction && x.EjercicioCFDI > 0).Select(x => x.EjercicioCFDI).Distinct().Order().ToArray();
    public CalnoTia.Objetos.VisorSAT.olstVisorSATPagos Select(PaymentFilter filter)
    {
        // The direction must be exactly "Emitidos" or "Recibidos", and the year must appear among
        // that direction's loaded years.
        if (filter.Direction is not ("Emitidos" or "Recibidos") || !Years(filter.Direction).Contains(filter.Year)) throw new Access.WorkflowException("Selecciona tipo de consulta y ejercicio disponibles.");
        return new()
        {
            lstSATFormaPago = Forms.Where(x => filter.Forms is null || filter.Forms.Count == 0 || filter.Forms.Contains(x.Filtro!)).ToList(),
            lstSATusoCFDI = Uses.Where(x => filter.Uses is null || filter.Uses.Count == 0 || filter.Uses.Contains(x.Filtro!)).ToList(),
            lstSATRegimenFiscal = Regimes.Where(x => filter.Regimes is null || filter.Regimes.Count == 0 || filter.Regimes.Contains(x.Filtro!)).ToList(),
            lstVisorPagosRfc = !string.IsNullOrEmpty(filter.Rfc) && filter.Rfc != "Filtrar RFC…" ? [new CalnoTia.Objetos.VisorSAT.oVisorPagosRfc { Rfc = filter.Rfc }] : []
        };
    }
}
public sealed class PaymentService(IPaymentApiClient api, Access.DesktopSession session)
{
    (FiscalParametersRequest Request, long Revision) Context()
    {
        // Access is checked before building the request; the current revision is returned with it
        // for the later comparison in Result.
        session.RequireAccess();
        if (session.LicenseType is not ("Plus" or "Demo" or "Cloud")) throw new Access.WorkflowException("Visor SAT Pago requiere una licencia Plus, Demo o Cloud.");
        // Having no selected taxpayer throws instead of sending a request without an RFC.
        return (new FiscalParametersRequest(session.DeviceId, session.SelectedTaxpayer?.Rfc ?? throw new Access.WorkflowException("Selecciona un contribuyente.")), session.Revision);
    }
    T Result<T>(ApiReply<T> reply, long revision, CancellationToken ct) where T : new()
    {
        // Checks run in order after the await: cancellation, access, and then a session-revision
        // match. A revision mismatch raises OperationCanceledException, so replies for a previous
        // session are discarded rather than shown.
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision) throw new OperationCanceledException(ct);
        if (reply.Exito != APISTATUS.OK) throw new Access.WorkflowException("La API no pudo completar la consulta de pagos.");
        // A successful reply with no data yields a new empty T instead of null.
        return reply.Dato ?? new T();
    }
    public async Task<PaymentOptions> LoadAsync(CancellationToken ct)
    {
        var context = Context();
        return new PaymentOptions(Result(await api.ParametersAsync(context.Request, ct), context.Revision, ct));
    }
    public async Task<PaymentResult> QueryAsync(PaymentFilter filter, PaymentOptions options, CancellationToken ct)
    {
        var context = Context();
        // The Mac field carries the session DeviceId. options.Select validates the filter and
        // throws before any API call is made.
        var request = new PaymentRequest(context.Request.Mac, context.Request.RfcContribuyente, filter.Year, filter.Period, filter.Direction, options.Select(filter));
        return new PaymentResult(Result(await api.QueryAsync(request, ct), context.Revision, ct), filter);
    }
    /// <summary>
    /// Maps a detail row into the cancellation-viewer record; direction fills Tipo.
    /// </summary>
    public static CalnoTia.VisorCFDI.oVisorCfdiCancelados Document(CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle row, string direction) => new()
    {
        UUID = row.UUID,
        RfcEmisor = row.EmisorRFC,
        NombreEmisor = row.EmisorNombre,
        RfcReceptor = row.ReceptorRFC,
        NombreReceptor = row.ReceptorNombre,
        FechaEmision = row.FechaCFDI,
        FechaCertificacionSat = row.FechaTimbrado,
        Ejercicio = row.EjercicioCFDI,
        Periodo = row.PeriodoCFDI,
        Dia = row.DiaCFDI,
        Monto = row.Total,
        EfectoComprobante = row.TipoDeComprobante,
        Estatus = row.EstadoComprobante,
        Tipo = direction
    };
    /// <summary>
    /// Arguments are positional, so their order must match FiscalDocumentPreview's constructor.
    /// </summary>
    public static FiscalDocumentPreview Preview(CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle row, string direction) => new(row.UUID, direction, row.TipoDeComprobante, row.EstadoComprobante, row.Serie, row.Folio, row.FechaCFDI, row.FechaTimbrado, row.EmisorRFC, row.EmisorNombre, row.ReceptorRFC, row.ReceptorNombre, row.MetodoDePago, row.FormaDePago, row.Moneda, row.SubTotal, row.Descuento, row.Total, row.ReceptorUsoCFDI, row.EmisorRegimenFiscal, row.ReceptorRegimenFiscal, row.Conceptos);
}
/// <summary>
/// The payroll counterpart of PaymentMonth, holding per-month totals.
/// </summary>
public sealed record PayrollMonth(int Number, int Receipts, decimal Perceptions, decimal OtherPayments, decimal Deductions, decimal Subsidy, decimal Isr)
{
    public string Name => System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(Number);
    /// <summary>
    /// The third value of each line is its key name.
    /// </summary>
    public IReadOnlyList<FiscalAmountLine> Figures => [new("Percepciones", Perceptions, "Percepciones"), new("Otros pagos", OtherPayments, "OtrosPagos"), new("Deducciones", Deductions, "Deducciones"), new("Subsidio", Subsidy, "Subsidio"), new("ISR", Isr, "ISR")];
}
