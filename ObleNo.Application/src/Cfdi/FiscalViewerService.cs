/*
 * Fetches duplicate-CFDI and EFOS viewer data from the fiscal viewer API for the selected
 * taxpayer, then filters and maps the replies for display and export. Each FiscalViewerService
 * call first runs Context, which checks access and the cloud licence, builds the device and RFC
 * request and captures the session revision. After the await, Result rejects the reply if
 * cancellation was requested, access lapsed, the revision moved or the API reported failure.
 * FiscalViewerDetails only works on data already returned: it filters and totals the lists and
 * maps rows into oVisorCfdiCancelados or FiscalDocumentPreview objects.
 */
using ObleNo.Application.Access;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDI;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;

namespace ObleNo.Application.Cfdi;
public sealed class FiscalViewerService
{
    private readonly IFiscalViewerApiClient _api;
    private readonly DesktopSession _session;
    public FiscalViewerService(IFiscalViewerApiClient api, DesktopSession session) { _api = api; _session = session; }
    /// <summary>
    /// Must run before the API call, because the revision it returns is the baseline Result
    /// compares against. A missing selected taxpayer fails here, before any request is sent.
    /// </summary>
    private (FiscalParametersRequest request, long revision) Context() { _session.RequireAccess(); LicenseAccessPolicy.RequireCloud(_session, "Visor CFDI(s)"); var device = _session.DeviceId; var rfc = _session.SelectedTaxpayer?.Rfc; if (rfc is null) throw new WorkflowException("Selecciona un contribuyente."); return (new(device, rfc), _session.Revision); }
    /// <summary>
    /// A revision change during the await means the session moved on, so the stale reply is
    /// reported as a cancellation rather than returned. A successful reply with a null Dato yields
    /// a fresh empty T instead of null.
    /// </summary>
    private T Result<T>(ApiReply<T> reply, long revision, CancellationToken ct) where T : new() { ct.ThrowIfCancellationRequested(); _session.RequireAccess(); if (revision != _session.Revision) throw new OperationCanceledException(ct); if (reply.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo completar la consulta del visor."); return reply.Dato ?? new T(); }
    public async Task<IReadOnlyList<oVisorDuplicadosP>> DuplicateParametersAsync(CancellationToken ct) { var (request, revision) = Context(); var reply = await _api.DuplicateParametersAsync(request, ct); return Result(reply, revision, ct); }
    public async Task<lstVisorDuplicados> DuplicatesAsync(int year, int month, CancellationToken ct)
    {
        var (request, revision) = Context();
        // Year must be positive and month 0 to 12, where 0 stands for the whole year.
        if (year <= 0 || month is < 0 or > 12) throw new WorkflowException("Selecciona un ejercicio y período válidos.");
        var reply = await _api.DuplicatesAsync(new(request.Mac, request.RfcContribuyente, year, month, month == 0 ? "Todo" : ""), ct);
        return Result(reply, revision, ct);
    }
    public async Task<IReadOnlyList<oVisorEfosP>> EfosParametersAsync(CancellationToken ct) { var (request, revision) = Context(); var reply = await _api.EfosParametersAsync(request, ct); return Result(reply, revision, ct); }
    public async Task<lstVisorEfos> EfosAsync(string direction, int year, int month, CancellationToken ct)
    {
        var (request, revision) = Context();
        // Unlike the duplicates query, year 0 is accepted, but only with month 0: (0, 0) asks for
        // everything and (0, 3) is rejected.
        if (string.IsNullOrWhiteSpace(direction) || year < 0 || month is < 0 or > 12 || (year == 0 && month != 0)) throw new WorkflowException("Selecciona el tipo de consulta, ejercicio y período.");
        var reply = await _api.EfosAsync(new(request.Mac, request.RfcContribuyente, direction, year == 0 ? "Todo" : "", year, month == 0 ? "Todo" : "", month), ct);
        return Result(reply, revision, ct);
    }
}
/// <summary>
/// One summary row; an empty Effect stands for all comprobante types of that direction.
/// </summary>
public sealed record DuplicateSummary(string Direction, string Effect, int Groups, int Taxpayers, decimal Amount);
public static class FiscalViewerDetails
{
    /// <summary>
    /// Always returns ten rows: Emitidos then Recibidos, each with effects "", I, E, P and N in
    /// that order. The "" row counts every row of its direction whatever its type. Groups is the
    /// row count, Taxpayers the number of distinct RFCs and Amount the summed Total, so a direction
    /// with no rows gives zeros.
    /// </summary>
    public static IReadOnlyList<DuplicateSummary> Summaries(lstVisorDuplicados data) => (from direction in new[] { "Emitidos", "Recibidos" }
        from effect in new[] { "", "I", "E", "P", "N" }
        let rows = data.lstVisorDuplicadosAcum.Where(x => x.TipoConsulta == direction && (effect == "" || x.TipoDeComprobante == effect)).ToArray()
        select new DuplicateSummary(direction, effect, rows.Length, rows.Select(x => x.RFC).Distinct().Count(), rows.Sum(x => x.Total))).ToArray();
    /// <summary>
    /// Here an empty effect keeps only I, E and P, so N rows are left out, unlike the "" row built
    /// by Summaries.
    /// </summary>
    public static IReadOnlyList<oVisorDuplicadosAcumD> Duplicates(lstVisorDuplicados data, string direction, string effect) => data.lstVisorDuplicadosAcumD.Where(x => x.Tipo == direction && (effect == "" ? x.TipoDeComprobante is "I" or "E" or "P" : x.TipoDeComprobante == effect)).ToArray();
    /// <summary>
    /// Returns a new array ordered by payment period; the source list keeps its order.
    /// </summary>
    public static IReadOnlyList<olstVisorSATNominas> Payroll(lstVisorDuplicados data) => data.lstVisorSATNominas.OrderBy(x => x.NominaPeriodoPago).ToArray();
    public static IReadOnlyList<oVisorEfosD> Efos(lstVisorEfos data, bool daily, string category)
    {
        // Maps a category to the Situacion values it covers. "" takes all six, and an unknown
        // category maps to none, which gives an empty result. Matching is exact and
        // case-sensitive.
        string[] situations = category switch { "Efos Definitivos" => new[] { "Definitivo" }, "Efos Presuntos" => new[] { "Presunto" }, "No localizados" => new[] { "NO LOCALIZADOS" }, "Otros Riesgos" => new[] { "SENTENCIAS", "EXIGIBLES", "FIRMES" }, "" => new[] { "Definitivo", "Presunto", "NO LOCALIZADOS", "SENTENCIAS", "EXIGIBLES", "FIRMES" }, _ => Array.Empty<string>() };
        // daily selects the daily accumulated list instead of the general one.
        return (daily ? data.lstEfosAcumDiarioD : data.lstEfosAcumD).Where(x => situations.Contains(x.Situacion)).ToArray();
    }
    public static oVisorCfdiCancelados Document(oVisorDuplicadosAcumD x) => new() { UUID = x.UUID, RfcEmisor = x.EmisorRFC, NombreEmisor = x.EmisorNombre, RfcReceptor = x.ReceptorRFC, NombreReceptor = x.ReceptorNombre, FechaEmision = x.FechaCFDI, FechaCertificacionSat = x.FechaTimbrado, Ejercicio = x.EjercicioCFDI, Periodo = x.PeriodoCFDI, Dia = x.DiaCFDI, Monto = x.Total, Tipo = x.Tipo, EfectoComprobante = x.TipoDeComprobante, Estatus = x.EstadoComprobante };
    public static FiscalDocumentPreview Preview(oVisorDuplicadosAcumD x) => new(x.UUID, x.Tipo, x.TipoDeComprobante, x.EstadoComprobante, x.Serie, x.Folio, x.FechaCFDI, x.FechaTimbrado, x.EmisorRFC, x.EmisorNombre, x.ReceptorRFC, x.ReceptorNombre, x.MetodoDePago, x.FormaDePago, x.Moneda, x.SubTotal, x.Descuento, x.Total, x.ReceptorUsoCFDI, x.EmisorRegimenFiscal, x.ReceptorRegimenFiscal, "");
    /// <summary>
    /// Uses the row's own Tipo as the direction.
    /// </summary>
    public static oVisorCfdiCancelados Document(oVisorEfosD x) => Document(x, x.Tipo);
    /// <summary>
    /// A FechaEmision equal to the DateTime(1900, 1, 1) value built here is shown as empty; any
    /// other date is formatted as dd/MM/yyyy HH:mm:ss. Proveedores or R become Recibidos, Clientes
    /// or E become Emitidos, and any other direction passes through unchanged.
    /// </summary>
    public static oVisorCfdiCancelados Document(oVisorEfosD x, string direction) => new() { UUID = x.UUID, RfcEmisor = x.RfcEmisor, NombreEmisor = x.NombreEmisor, RfcReceptor = x.RfcReceptor, NombreReceptor = x.NombreReceptor, RfcPac = x.RfcPac, FechaEmision = x.FechaEmision == new DateTime(1900, 1, 1) ? string.Empty : x.FechaEmision.ToString("dd/MM/yyyy HH:mm:ss"), Ejercicio = x.EjercicioCFDI, Periodo = x.PeriodoCFDI, Dia = x.Dia, Monto = x.Monto, Tipo = direction is "Proveedores" or "R" ? "Recibidos" : direction is "Clientes" or "E" ? "Emitidos" : direction, EfectoComprobante = x.TipoDeComprobante, Estatus = x.Estatus };
    /// <summary>
    /// Payroll rows reuse PayrollService's mapping so both viewers return the same document type.
    /// </summary>
    public static oVisorCfdiCancelados Document(olstVisorSATNominas x, string direction) => PayrollService.Document(x, direction);
    public static FiscalDocumentPreview Preview(olstVisorSATNominas x, string direction) => PayrollService.Preview(x, direction);
    /// <summary>
    /// Only UUID, direction, effect, year and period are set; every other field keeps its default.
    /// </summary>
    public static oVisorCfdiCancelados Document(CalnoTia.Objetos.VisorImpuestos.oVisorConceptosImpuestosTLocales x, string direction) => new() { UUID = x.UUID, Tipo = direction, EfectoComprobante = x.TipoDeComprobante, Ejercicio = x.EjercicioCFDI, Periodo = x.PeriodoCFDI };
    public static oVisorCfdiCancelados Document(CalnoTia.Objetos.VisorImpuestos.oVisorConceptosImpuestosT x, string direction) => new() { UUID = x.UUID, Tipo = direction, EfectoComprobante = x.TipoDeComprobante, Ejercicio = x.EjercicioCFDI, Periodo = x.PeriodoCFDI };
    /// <summary>
    /// The four named categories Efos accepts; the empty all-categories key is not listed.
    /// </summary>
    public static readonly IReadOnlyList<string> EfosCategories = ["Efos Definitivos", "Efos Presuntos", "No localizados", "Otros Riesgos"];
}
