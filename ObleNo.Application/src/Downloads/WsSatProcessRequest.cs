/*
 * Immutable positional record carrying a download request's identifiers, date and time window,
 * status fields, counts and query filters; no parameter has a default, so every value must be
 * supplied.
 */
namespace ObleNo.Application.Downloads;

public sealed record WsSatProcessRequest(
    string Mac,
    int Id,
    string RfcContribuyente,
    string RfcEmisor,
    string RfcReceptor,
    DateTime FechaInicial,
    TimeSpan TiempoInicial,
    DateTime FechaFinal,
    TimeSpan TiempoFinal,
    string IdSolicitud,
    string WsSatEstadoSolicitud,
    int NumeroCFDIs,
    string WsSatCodigoEstadoSolicitud,
    string Mensaje,
    int NPaquetesDescargados,
    string FechaSolicitud,
    string EstadoDeComprobante,
    string TipoDeComprobante,
    string TipoDeConsulta);
