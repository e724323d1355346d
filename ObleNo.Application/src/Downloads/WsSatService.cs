/*
 * Drives SAT web-service download requests for the selected taxpayer: listing them, creating new
 * ones and advancing existing ones. Each public method first captures the device, RFC and session
 * revision through Context, then calls the API client. It passes the reply through Validate before
 * returning data or publishing an operational alert, so an alert is sent only for a reply the
 * session still accepts.
 */
using System.Text.RegularExpressions;
using ObleNo.Application.Access;
using ObleNo.Application.Notifications;
using ObleNo.Contracts;

namespace ObleNo.Application.Downloads;

public sealed class WsSatService(
    IWsSatApiClient api,
    DesktopSession session,
    OperationalAlertPublisher alerts)
{
    public async Task<IReadOnlyList<WsSatRequestRow>> LoadAsync(
        CancellationToken ct)
    {
        var context = Context();
        var reply = await api.ListAsync(new WsSatQueryRequest(
            context.DeviceId,
            context.Rfc),
            ct);
        Validate(
            reply.Exito,
            reply.Mensaje,
            context.Revision,
            ct,
            "No fue posible consultar las solicitudes WS SAT.");
        // A null payload becomes an empty list, and rows come newest-first by local Id.
        return (reply.Dato ?? [])
            .OrderByDescending(static x => x.Id)
            .ToArray();
    }

    public async Task CreateAsync(
        WsSatNewRequest request,
        CancellationToken ct)
    {
        var context = Context();
        // Context has already thrown when no taxpayer is selected, which the null-forgiving access
        // relies on. A blank ContrasenaPFX stops creation before the request is checked or sent.
        if (string.IsNullOrWhiteSpace(
            session.CopyTaxpayer(session.SelectedTaxpayer!.Id).ContrasenaPFX))
        {
            throw new WorkflowException(
                $"El contribuyente {context.Rfc} no cuenta con una llave PFX. Actualiza su e.firma antes de crear la solicitud.");
        }

        ValidateRequest(request);
        // The RFC is normalised the same way ValidateRequest does before matching, so "
        // abc-010101-xyz " becomes ABC010101XYZ.
        var counterparty = request.CounterpartyRfc
            .Trim()
            .ToUpperInvariant()
            .Replace("-", "");
        // For Emitidos the counterparty fills the first RFC slot and the taxpayer's own RFC the
        // second. Any other direction, which ValidateRequest limits to Recibidos, swaps them.
        var emitidos = request.Direction ==
            "Emitidos";
        var reply = await api.CreateAsync(
            new WsSatCreateRequest(
                context.DeviceId,
                context.Rfc,
                emitidos ? counterparty : context.Rfc,
                emitidos ? context.Rfc : counterparty,
                request.From.Date,
                request.FromTime,
                request.To.Date,
                request.ToTime,
                ToLegacyVoucherType(request.VoucherType),
                request.VoucherStatus,
                request.QueryType),
            ct);
        Validate(
            reply.Exito,
            reply.Mensaje,
            context.Revision,
            ct,
            $"El SAT no generó la solicitud {request.QueryType} de {request.Direction} para el periodo {request.From:dd/MM/yyyy}–{request.To:dd/MM/yyyy}. Verifica la e.firma, el rango y que no exista una solicitud equivalente.");
        await alerts.TryPublishAsync(
            "WS_SAT_SOLICITUD",
            "INFO",
            "Descarga XML WS SAT",
            "Solicitud WS SAT creada",
            $"Se creó una solicitud {request.QueryType} de {request.Direction} para el periodo {request.From:dd/MM/yyyy}–{request.To:dd/MM/yyyy}.",
            "/descargas/ws-sat",
            $"ws-sat-solicitud:{context.Rfc}:{request.Direction}:{request.QueryType}",
            new
            {
                request.Direction,
                request.QueryType,
                request.From,
                request.To
            },
            ct);
    }

    public async Task ProcessAsync(
        WsSatRequestRow row,
        CancellationToken ct)
    {
        var context = Context();
        // Rows with neither flag set are rejected locally, without an API call.
        if (!row.CanRefresh && !row.CanDownload)
        {
            throw new WorkflowException(
                "La solicitud no admite actualización ni descarga en su estado actual.");
        }

        var reply = await api.ProcessAsync(new WsSatProcessRequest(
            context.DeviceId,
            row.Id,
            context.Rfc,
            row.RfcEmisor,
            row.RfcReceptor,
            row.FechaInicial,
            row.TiempoInicial,
            row.FechaFinal,
            row.TiempoFinal,
            row.IdSolicitud,
            row.WsSatEstadoSolicitud,
            row.NumeroCFDIs,
            row.WsSatCodigoEstadoSolicitud,
            row.Mensaje,
            row.NPaquetesDescargados,
            row.FechaSolicitud,
            row.EstadoDeComprobante,
            row.TipoDeComprobante,
            row.TipoDeConsulta),
            ct);
        Validate(
            reply.Exito,
            reply.Mensaje,
            context.Revision,
            ct,
            $"La API no procesó la solicitud {DisplayId(row)} ({row.Direction}, estado {DisplayState(row)}). Actualiza la lista y vuelve a intentarlo.");
        // The alert's type and level follow the row's flag as read before processing, not anything
        // in the reply.
        var hasPackages = row.CanDownload;
        await alerts.TryPublishAsync(
            hasPackages ? "WS_SAT_DESCARGA" : "WS_SAT_ESTATUS",
            hasPackages ? "SUCCESS" : "INFO",
            "Descarga XML WS SAT",
            hasPackages
                ? "Paquete WS SAT procesado"
                : "Solicitud WS SAT actualizada",
            string.IsNullOrWhiteSpace(reply.Mensaje)
                ? $"Solicitud {row.IdSolicitud} procesada."
                : reply.Mensaje,
            "/descargas/ws-sat",
            $"ws-sat:{context.Rfc}:{row.IdSolicitud}",
            new { row.IdSolicitud, row.WsSatEstadoSolicitud, row.NumeroCFDIs, row.Direction },
            ct);
    }

    /// <summary>
    /// Checks access and the cloud license on every call, then snapshots the session revision so
    /// Validate can tell whether the session changed while the API call was in flight.
    /// </summary>
    private (string DeviceId, string Rfc, long Revision) Context()
    {
        session.RequireAccess();
        LicenseAccessPolicy.RequireCloud(session, "Descarga XML WS SAT");
        var rfc = session.SelectedTaxpayer?.Rfc ??
            throw new WorkflowException(
                "Selecciona un contribuyente.");
        return (session.DeviceId, rfc, session.Revision);
    }

    private void Validate(
        int success,
        string message,
        long revision,
        CancellationToken ct,
        string fallbackMessage)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // A revision that moved during the call, for example from 5 to 6, is reported as
        // cancellation. The reply is then discarded instead of applied to a different session
        // state.
        if (session.Revision != revision)
        {
            throw new OperationCanceledException(ct);
        }

        // Any status other than APISTATUS.OK throws. The server's message is used over the
        // caller's fallback text when it is not blank.
        if (success != APISTATUS.OK)
        {
            throw new WorkflowException(
                string.IsNullOrWhiteSpace(message)
                    ? fallbackMessage
                    : message);
        }
    }

    private static string DisplayId(WsSatRequestRow row) =>
        string.IsNullOrWhiteSpace(row.IdSolicitud)
            ? $"local #{row.Id}"
            : row.IdSolicitud;

    private static string DisplayState(WsSatRequestRow row) =>
        string.IsNullOrWhiteSpace(row.WsSatEstadoSolicitud)
            ? "sin estado"
            : row.WsSatEstadoSolicitud;

    /// <summary>
    /// Matches three or four letters (including Ñ and &amp;), a YYMMDD date with month 01–12 and
    /// day 01–31, then an optional three-character suffix. ABC010101XYZ and ABC010101 both match;
    /// ABC011301 does not.
    /// </summary>
    private static readonly Regex RfcPattern = new(
        "^([A-ZÑ&]{3,4})([0-9]{2})(0[1-9]|1[0-2])" +
        "(0[1-9]|[12][0-9]|3[01])([A-Z\\d]{3})?$",
        RegexOptions.Compiled);

    private static void ValidateRequest(
        WsSatNewRequest request)
    {
        if (request.Direction is not ("Emitidos" or "Recibidos"))
        {
            throw new WorkflowException(
                "Selecciona Emitidos o Recibidos.");
        }

        // Unset dates and a start after the end are rejected, comparing only the date parts.
        if (request.From == default ||
            request.To == default ||
            request.From.Date > request.To.Date)
        {
            throw new WorkflowException(
                "Selecciona un rango de fechas válido.");
        }

        // Times are compared only when both dates fall on the same day, and equal times pass.
        if (request.From.Date == request.To.Date &&
            request.FromTime > request.ToTime)
        {
            throw new WorkflowException(
                "La hora final debe ser posterior a la inicial.");
        }

        // A blank counterparty is allowed and skips the pattern check.
        if (!string.IsNullOrWhiteSpace(request.CounterpartyRfc) &&
            !RfcPattern.IsMatch(request.CounterpartyRfc
                .Trim()
                .ToUpperInvariant()
                .Replace("-", "")))
        {
            throw new WorkflowException(
                "El RFC del tercero no tiene un formato válido.");
        }

        if (request.QueryType is not ("Metadata" or "CFDI"))
        {
                throw new WorkflowException(
                    "Selecciona el tipo de consulta.");
        }
    }

    /// <summary>
    /// Known labels pass through unchanged, except Nómina, which loses its accent. Anything else
    /// throws, and because this runs while the create request is being built, it fails before the
    /// API is called.
    /// </summary>
    private static string ToLegacyVoucherType(string value) => value switch
    {
        "Todos" or "Ingreso" or "Egreso" or "Pago" or "Traslado" => value,
        "Nómina" => "Nomina",
        _ => throw new WorkflowException("Selecciona el tipo de comprobante.")
    };
}
