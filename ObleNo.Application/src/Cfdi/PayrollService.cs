/*
 * Loads payroll parameters and runs payroll queries against the API for the session's selected
 * taxpayer. It also maps result rows into document and preview shapes. Each call first builds a
 * context that checks access, license type and taxpayer, and captures the session revision. After
 * the await, Result rechecks cancellation, access and that revision before unwrapping the reply.
 * QueryAsync validates the filter with the PayrollOptions that LoadAsync returned.
 */
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>Carga y transforma la información del Visor SAT de Nómina.</summary>
public sealed class PayrollService(IPayrollApiClient api, DesktopSession session)
{
    /// <summary>
    /// The revision is returned alongside the request so that Result can detect a session change
    /// while the call was pending.
    /// </summary>
    private (FiscalParametersRequest Request, long Revision) Context()
    {
        session.RequireAccess();
        if (session.LicenseType is not ("Plus" or "Demo" or "Cloud"))
        {
            throw new WorkflowException("Visor SAT Nómina requiere una licencia Plus, Demo o Cloud.");
        }

        var device = session.DeviceId;
        var rfc = session.SelectedTaxpayer?.Rfc
            ?? throw new WorkflowException("Selecciona un contribuyente.");
        return (new FiscalParametersRequest(device, rfc), session.Revision);
    }

    /// <summary>
    /// A stale reply is reported as OperationCanceledException, so callers treat it like a user
    /// cancellation rather than an error.
    /// </summary>
    private T Result<T>(ApiReply<T> reply, long revision, CancellationToken ct) where T : new()
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision)
        {
            throw new OperationCanceledException(ct);
        }
        if (reply.Exito != APISTATUS.OK)
        {
            throw new WorkflowException("La API no pudo completar la consulta de nómina.");
        }
        // A successful reply with null data becomes an empty object, which the consumers then
        // treat as empty lists.
        return reply.Dato ?? new T();
    }

    public async Task<PayrollOptions> LoadAsync(CancellationToken ct = default)
    {
        var context = Context();
        var reply = await api.ParametersAsync(context.Request, ct);
        return new PayrollOptions(Result(reply, context.Revision, ct));
    }

    public async Task<PayrollResult> QueryAsync(PayrollFilter filter, PayrollOptions options,
        CancellationToken ct = default)
    {
        options.Validate(filter);
        // A period of 0 passes this check and is sent as is.
        if (filter.Period is < 0 or > 12)
        {
            throw new WorkflowException("Selecciona un período válido.");
        }

        var context = Context();
        // The device id stored in the context request becomes Mac.
        var request = new PayrollRequest(context.Request.Mac, context.Request.RfcContribuyente,
            filter.Year, filter.Direction, filter.Period);
        var reply = await api.QueryAsync(request, ct);
        return new PayrollResult(Result(reply, context.Revision, ct), filter);
    }

    /// <summary>
    /// Copies a result row into an oVisorCfdiCancelados and tags it with the direction passed in.
    /// </summary>
    public static oVisorCfdiCancelados Document(olstVisorSATNominas row, string direction) => new() {
        UUID = row.UUID, RfcEmisor = row.EmisorRFC, NombreEmisor = row.EmisorNombre,
        RfcReceptor = row.ReceptorRFC, NombreReceptor = row.ReceptorNombre, FechaEmision = row.FechaCFDI,
        FechaCertificacionSat = row.FechaTimbrado, Ejercicio = row.EjercicioCFDI, Periodo = row.PeriodoCFDI,
        Dia = row.DiaCFDI, Monto = row.Total, EfectoComprobante = row.TipoDeComprobante,
        Estatus = row.EstadoComprobante, Tipo = direction
    };

    /// <summary>
    /// The arguments are positional, so their order must match the FiscalDocumentPreview
    /// constructor exactly.
    /// </summary>
    public static FiscalDocumentPreview Preview(olstVisorSATNominas row, string direction) =>
        new(row.UUID, direction, row.TipoDeComprobante, row.EstadoComprobante, row.Serie, row.Folio,
            row.FechaCFDI, row.FechaTimbrado, row.EmisorRFC, row.EmisorNombre, row.ReceptorRFC,
            row.ReceptorNombre, row.MetodoDePago, row.FormaDePago, row.Moneda, row.Subtotal,
            row.Descuento, row.Total, row.ReceptorUsoCFDI, row.EmisorRegimenFiscal, row.RegimenFiscal);
}
