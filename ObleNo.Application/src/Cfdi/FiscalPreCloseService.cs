/*
 * Builds a fiscal pre-close review for the taxpayer selected in the desktop session by calling a
 * remote API and turning its data into a fixed list of checks. Each public call first snapshots
 * the session's RFC and revision through Context, awaits the API, then calls Verify so the result
 * is discarded if the request was cancelled or the selected taxpayer changed meanwhile.
 * EvaluateAsync passes the returned data to BuildChecks, where each helper maps API rows to
 * evidence records, sums an amount and picks a status and message. LoadYearsAsync supplies the
 * years a caller can then pass to EvaluateAsync.
 */
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// The session is shared mutable state: its Revision, access rights and selected taxpayer are read
/// again after every await, so the service holds no state of its own between calls.
/// </summary>
public sealed class FiscalPreCloseService(IFiscalPreCloseApiClient api, DesktopSession session)
{
    public async Task<IReadOnlyList<int>> LoadYearsAsync(CancellationToken ct)
    {
        var context = Context();
        // Zero year and period ask for the parameter set rather than a specific month.
        var response = await api.ParametersAsync(new(session.DeviceId, context.Rfc, 0, 0), ct);
        // Runs before the status test, so a taxpayer switch during the call surfaces as
        // cancellation rather than as an API error.
        Verify(context.Revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException("No se pudieron cargar los ejercicios disponibles para el cierre fiscal.");
        // Drops non-positive years, removes repeats and sorts newest first, e.g. [2023, 0, 2024,
        // 2023] becomes [2024, 2023]; a null payload or list gives an empty array.
        return response.Dato?.lstEjercicioCFDI?.Select(x => x.Ejercicio).Where(x => x > 0).Distinct().OrderDescending().ToArray() ?? Array.Empty<int>();
    }

    public async Task<FiscalPreCloseResult> EvaluateAsync(int year, int period, CancellationToken ct)
    {
        // Months are 1 to 12, so period 0 or 13 is rejected before any API call or access check.
        if (year <= 0 || period is < 1 or > 12) throw new WorkflowException("Selecciona un ejercicio y mes válidos.");
        var context = Context();
        var response = await api.QueryAsync(new(session.DeviceId, context.Rfc, year, period), ct);
        Verify(context.Revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo consolidar el control de cierre fiscal.");
        // A null payload is replaced by a default instance so BuildChecks always receives an
        // object.
        var data = response.Dato ?? new();
        // The timestamp is local time at the moment evaluation finished, after the API call.
        return new(year, period, DateTimeOffset.Now, BuildChecks(data), data);
    }

    /// <summary>
    /// Produces nine checks in this fixed order; the first six derive a status from their findings,
    /// the last three are always Information.
    /// </summary>
    private static IReadOnlyList<FiscalPreCloseCheck> BuildChecks(FiscalPreCloseApiData data) =>
    [
        Pending(data.lstDescargasPendientes),
        Cancelled(data.lstEstatusCancelados),
        Duplicates(data.VisorDuplicadosAcumD, data.lstVisorSATNominas),
        Efos(data.lstEfosAcumDProv, data.lstEfosAcumDCte),
        Nonconforming(data.lstNoConformesGuiaSATREmitidos, data.lstNoConformesGuiaSATRRecibidos),
        Ppd(data.lstVisorSATInresosPPDREmitidos, data.lstVisorSATInresosPPDRRecibidos),
        Transferred(data),
        Retained(data),
        Payroll(data.lstVisorSATNominasColumnas)
    ];

    /// <summary>
    /// Pending XML blocks the close (Blocked). In the other document checks, findings only make
    /// the check a Warning.
    /// </summary>
    private static FiscalPreCloseCheck Pending(IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> rows) => Check("xml-pending", "Integridad documental", "XML pendientes de integración", "Comprobantes vigentes que todavía no han sido descargados o leídos.", rows.Count == 0 ? FiscalPreCloseStatus.Ready : FiscalPreCloseStatus.Blocked,
        rows.Select(x => new FiscalPreCloseEvidence(x.UUID, Direction(x.Tipo), x.EfectoComprobante, x.RfcEmisor, x.NombreEmisor, x.Monto, x.Descargas, x)).ToArray(), rows.Sum(x => x.Monto), rows.Count == 0 ? "No hay XML pendientes para el periodo." : $"{rows.Count:N0} XML requieren recuperación e integración.");

    private static FiscalPreCloseCheck Cancelled(IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> rows) => Check("cancelled", "Integridad documental", "CFDI cancelados y cambios de estado", "Comprobantes cancelados detectados para el periodo.", rows.Count == 0 ? FiscalPreCloseStatus.Ready : FiscalPreCloseStatus.Warning,
        rows.Select(x => new FiscalPreCloseEvidence(x.UUID, Direction(x.Tipo), x.EfectoComprobante, x.RfcEmisor, x.NombreEmisor, x.Monto, x.EstatusProcesoCancelacion, x)).ToArray(), rows.Sum(x => x.Monto), rows.Count == 0 ? "Sin cancelaciones detectadas." : $"{rows.Count:N0} comprobantes cancelados requieren revisión.");

    /// <summary>
    /// Duplicate CFDI and duplicate payroll receipts are merged into one check, so the count and
    /// summed Total cover both groups.
    /// </summary>
    private static FiscalPreCloseCheck Duplicates(IReadOnlyList<CalnoTia.Objetos.VisorCFDI.oVisorDuplicadosAcumD> documents, IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATNominas> payroll)
    {
        var evidence = documents.Select(x => new FiscalPreCloseEvidence(x.UUID, Direction(x.Tipo), x.TipoDeComprobante, x.EmisorRFC, x.EmisorNombre, x.Total, "Grupo de CFDI duplicados", x))
            .Concat(payroll.Select(x => new FiscalPreCloseEvidence(x.UUID, Direction(x.TipoConsulta), x.TipoDeComprobante, x.EmisorRFC, x.EmisorNombre, x.Total, "Grupo de recibos de nómina duplicados", x))).ToArray();
        return Check("duplicates", "CFDI no conformes", "CFDI duplicados", "Duplicados detectados mediante los criterios fiscales de ObleNo.", evidence.Length == 0 ? FiscalPreCloseStatus.Ready : FiscalPreCloseStatus.Warning, evidence, evidence.Sum(x => x.Amount), evidence.Length == 0 ? "Sin duplicados en el periodo." : $"{evidence.Length:N0} comprobantes forman parte de grupos duplicados.");
    }

    /// <summary>
    /// Provider matches are tagged Recibidos and customer matches Emitidos regardless of the row's
    /// own type field.
    /// </summary>
    private static FiscalPreCloseCheck Efos(IReadOnlyList<CalnoTia.Objetos.VisorCFDI.oVisorEfosD> providers, IReadOnlyList<CalnoTia.Objetos.VisorCFDI.oVisorEfosD> customers)
    {
        var evidence = providers.Select(x => EfosEvidence(x, "Recibidos")).Concat(customers.Select(x => EfosEvidence(x, "Emitidos"))).ToArray();
        // Counts evidence whose Detail (taken from Situacion) equals "Definitivo", ignoring case.
        // For example, 5 matches with 2 definitive give the message "5 coincidencias; 2
        // definitivas." and Blocked status.
        var confirmed = evidence.Count(x => x.Detail.Equals("Definitivo", StringComparison.OrdinalIgnoreCase));
        var status = confirmed > 0 ? FiscalPreCloseStatus.Blocked : evidence.Length > 0 ? FiscalPreCloseStatus.Warning : FiscalPreCloseStatus.Ready;
        return Check("efos", "CFDI no conformes", "Contribuyentes EFOS", "Comprobantes relacionados con listas EFOS del SAT.", status, evidence, evidence.Sum(x => x.Amount), evidence.Length == 0 ? "Sin coincidencias EFOS." : $"{evidence.Length:N0} coincidencias; {confirmed:N0} definitivas.");
    }

    private static FiscalPreCloseEvidence EfosEvidence(CalnoTia.Objetos.VisorCFDI.oVisorEfosD row, string direction) => new(row.UUID, direction, row.TipoDeComprobante, row.RfcEmisor, row.NombreEmisor, row.Monto, row.Situacion, row);

    private static FiscalPreCloseCheck Nonconforming(IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCFDINoConformesGuiaSATR> issued, IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCFDINoConformesGuiaSATR> received)
    {
        var evidence = issued.Select(x => NonconformingEvidence(x, "Emitidos")).Concat(received.Select(x => NonconformingEvidence(x, "Recibidos"))).ToArray();
        return Check("nonconforming", "CFDI no conformes", "Riesgos fiscales y guía SAT", "Categorías y riesgos fiscales devueltos por el módulo CFDI no conformes.", evidence.Length == 0 ? FiscalPreCloseStatus.Ready : FiscalPreCloseStatus.Warning, evidence, evidence.Sum(x => x.Amount), evidence.Length == 0 ? "Sin hallazgos en CFDI no conformes." : $"{evidence.Length:N0} hallazgos clasificados por la API.");
    }

    /// <summary>
    /// The detail joins category and fiscal risk, e.g. a category "A" and risk "B" give "A: B".
    /// </summary>
    private static FiscalPreCloseEvidence NonconformingEvidence(CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCFDINoConformesGuiaSATR row, string direction) => new(row.UUID, direction, row.TipoDeComprobante, row.EmisorRFC, row.EmisorNombre, row.Total, row.Categoria + ": " + row.RiesgoFiscal, row);

    private static FiscalPreCloseCheck Ppd(IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> issued, IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> received)
    {
        // Only rows passing IsPpdDifference become evidence, so a list whose rows all fall within
        // one peso yields Ready.
        var evidence = issued.Where(IsPpdDifference).Select(x => PpdEvidence(x, "Emitidos")).Concat(received.Where(IsPpdDifference).Select(x => PpdEvidence(x, "Recibidos"))).ToArray();
        // The summed amount is of signed differences, not totals, so +3 and -2 report a net 1.
        return Check("ppd", "Conciliación fiscal", "Integración PPD", "Comprobantes PPD con diferencia de validación mayor a un peso.", evidence.Length == 0 ? FiscalPreCloseStatus.Ready : FiscalPreCloseStatus.Warning, evidence, evidence.Sum(x => x.Amount), evidence.Length == 0 ? "Sin diferencias PPD relevantes." : $"{evidence.Length:N0} comprobantes presentan diferencias.");
    }

    /// <summary>
    /// Strictly greater than one in absolute value: -1.5 qualifies, exactly 1 or -1 does not.
    /// </summary>
    private static bool IsPpdDifference(CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR row) => Math.Abs(row.DiferenciaValidacion) > 1;
    /// <summary>
    /// Amount carries the validation difference instead of the document total, unlike the other
    /// evidence builders.
    /// </summary>
    private static FiscalPreCloseEvidence PpdEvidence(CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR row, string direction) => new(row.UUID, direction, row.TipoDeComprobante, row.EmisorRFC, row.EmisorNombre, row.DiferenciaValidacion, "Diferencia de integración PPD", row);

    private static FiscalPreCloseCheck Transferred(FiscalPreCloseApiData data)
    {
        // Evidence mixes income and payment rows, each tagged with its own detail label.
        var evidence = data.lstVisorSATIngresosTras.Select(x => IncomeEvidence(x, "Integración de impuestos trasladados"))
            .Concat(data.lstVisorSATPagosTras.Select(x => PaymentEvidence(x, "Integración de pagos trasladados"))).ToArray();
        // The reported amount comes from the accumulated rows, not from the evidence: rows typed
        // "Impuesto" or whose concept begins with "Impuesto " (with the trailing space) are
        // summed, ignoring case.
        var amount = data.lstAcumuladosTras.Where(x => x.TipoImpuestoImporte.Equals("Impuesto", StringComparison.OrdinalIgnoreCase) || x.Concepto.StartsWith("Impuesto ", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Importe);
        return Information("transferred", "Impuestos trasladados", "Control informativo de IVA, IEPS e impuestos locales trasladados.", evidence, amount, evidence.Length == 0 ? "Sin información para el periodo." : $"{evidence.Length:N0} comprobantes integrados en impuestos trasladados.");
    }

    private static FiscalPreCloseCheck Retained(FiscalPreCloseApiData data)
    {
        var evidence = data.lstVisorSATIngresosRet.Select(x => IncomeEvidence(x, "Integración de impuestos retenidos")).ToArray();
        // Unlike Transferred, only the concept prefix selects retained-tax rows;
        // TipoImpuestoImporte is not consulted.
        var amount = data.lstAcumuladosRet.Where(x => x.Concepto.StartsWith("Impuesto ", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Importe);
        return Information("retained", "Impuestos retenidos", "Control informativo de ISR, IVA, IEPS y retenciones locales.", evidence, amount, evidence.Length == 0 ? "Sin información para el periodo." : $"{evidence.Length:N0} comprobantes integrados en impuestos retenidos.");
    }

    private static FiscalPreCloseEvidence IncomeEvidence(CalnoTia.Objetos.VisorSAT.olstVisorSATIngresosRDetalle row, string detail) => new(row.UUID, Direction(row.TipoConsulta), row.TipoDeComprobante, row.EmisorRFC, row.EmisorNombre, row.Total, detail, row);
    private static FiscalPreCloseEvidence PaymentEvidence(CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle row, string detail) => new(row.UUID, Direction(row.TipoConsulta), row.TipoDeComprobante, row.EmisorRFC, row.EmisorNombre, row.Total, detail, row);

    private static FiscalPreCloseCheck Payroll(IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATNominas> rows)
    {
        var evidence = rows.Select(x => new FiscalPreCloseEvidence(x.UUID, Direction(x.TipoConsulta), x.TipoDeComprobante, x.EmisorRFC, x.EmisorNombre, x.Total, "Recibo de nómina integrado", x)).ToArray();
        // rows.Count and evidence.Length are equal here, since every row maps to one evidence
        // record.
        return Information("payroll", "Nómina", "Control informativo de recibos y acumulados de nómina.", evidence, rows.Sum(x => x.Total), rows.Count == 0 ? "Sin recibos de nómina para el periodo." : $"{rows.Count:N0} recibos revisados.");
    }

    /// <summary>
    /// Informational checks share the "Conciliación fiscal" section and never block or warn,
    /// whatever the evidence holds.
    /// </summary>
    private static FiscalPreCloseCheck Information(string id, string title, string description, IReadOnlyList<FiscalPreCloseEvidence> evidence, decimal amount, string message) => new(id, "Conciliación fiscal", title, description, FiscalPreCloseStatus.Information, evidence.Count, amount, evidence, message);

    /// <summary>
    /// The reported count is always the evidence list length, so it cannot drift from the records
    /// shown.
    /// </summary>
    private static FiscalPreCloseCheck Check(string id, string section, string title, string description, FiscalPreCloseStatus status, IReadOnlyList<FiscalPreCloseEvidence> evidence, decimal amount, string message) =>
        new(id, section, title, description, status, evidence.Count, amount, evidence, message);

    /// <summary>
    /// Must run before the API call; the returned revision is the baseline Verify compares against
    /// afterwards.
    /// </summary>
    private (string Rfc, long Revision) Context()
    {
        // Access and the cloud license are checked on every call, before any network request is
        // made.
        session.RequireAccess();
        LicenseAccessPolicy.RequireCloud(session, "Control de cierre fiscal");
        // Without a selected taxpayer the workflow stops with a user-facing message instead of
        // querying with an empty RFC.
        var rfc = session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente.");
        return (rfc, session.Revision);
    }

    private void Verify(long revision, CancellationToken ct)
    {
        // Cancellation is honoured only after the awaited call returns, and takes precedence over
        // the access and revision checks.
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // Raised as OperationCanceledException so callers treat a taxpayer switch like
        // cancellation, dropping results built for the previous RFC.
        if (revision != session.Revision) throw new OperationCanceledException("El contribuyente cambió durante el precierre.", ct);
    }

    /// <summary>
    /// Normalises direction codes to "Emitidos" or "Recibidos" after trimming, e.g. " E " or
    /// "Clientes" give "Emitidos"; unknown values pass through trimmed, and null becomes an empty
    /// string.
    /// </summary>
    private static string Direction(string value) => (value ?? string.Empty).Trim() switch
    {
        "Emitido" or "Emitidos" or "Clientes" or "E" => "Emitidos",
        "Recibido" or "Recibidos" or "Proveedores" or "R" => "Recibidos",
        _ => (value ?? string.Empty).Trim()
    };
}
