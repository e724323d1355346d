/*
 * Models stored SAT web-service download requests and the inputs for listing or creating them.
 * WsSatRequestRow works out its direction and which actions apply from its status texts and
 * downloaded-package count. The two records carry the caller's Mac and taxpayer RFC, and for a new
 * request also the date/time bounds and filters.
 */
namespace ObleNo.Application.Downloads;

public sealed class WsSatRequestRow
{
    public int Id { get; set; }
    public string RfcContribuyente { get; set; } = "";
    public string RfcEmisor { get; set; } = "";
    public string RfcReceptor { get; set; } = "";
    public string IdSolicitud { get; set; } = "";
    public string WsSatEstadoSolicitud { get; set; } = "";
    public string WsSatCodigoEstadoSolicitud { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string FechaSolicitud { get; set; } = "";
    public DateTime FechaInicial { get; set; }
    public TimeSpan TiempoInicial { get; set; }
    public DateTime FechaFinal { get; set; }
    public TimeSpan TiempoFinal { get; set; }
    public string EstadoDeComprobante { get; set; } = "";
    public string TipoDeComprobante { get; set; } = "";
    public int NumeroCFDIs { get; set; }
    public int NPaquetesDescargados { get; set; }
    public string TipoDeConsulta { get; set; } = "";

    /// <summary>
    /// Direction comes from RfcEmisor: a non-blank issuer RFC that is the taxpayer's own RFC (or with
    /// no taxpayer RFC stored) means Emitidos; an empty one or a counterparty's RFC means Recibidos.
    /// </summary>
    public string Direction => !string.IsNullOrWhiteSpace(RfcEmisor)
        && (string.IsNullOrWhiteSpace(RfcContribuyente)
            || string.Equals(RfcEmisor.Trim(), RfcContribuyente.Trim(), StringComparison.OrdinalIgnoreCase))
        ? "Emitidos" : "Recibidos";
    /// <summary>
    /// A "Terminada" row still counts as pending until a package is downloaded. While that holds, a
    /// row can be both pending and downloadable.
    /// </summary>
    public bool IsPending => WsSatEstadoSolicitud is "Enviada" or "Aceptada" or "EnProceso" or "Terminada"
        && NPaquetesDescargados == 0
        && Mensaje is "" or "Solicitud Aceptada";
    /// <summary>
    /// A blank status also allows refresh. "Terminada" is left out, so finished rows move to
    /// CanDownload instead.
    /// </summary>
    public bool CanRefresh => WsSatEstadoSolicitud is "" or "Enviada" or "EnProceso" or "Aceptada" or "Error no Controlado Servicios ObleNo"
        && Mensaje is "" or "Solicitud Aceptada" or "Error no controlado.";
    /// <summary>
    /// Once a package is saved, NPaquetesDescargados is above zero, and this and IsPending both
    /// turn false.
    /// </summary>
    public bool CanDownload => WsSatEstadoSolicitud == "Terminada"
        && WsSatCodigoEstadoSolicitud != "Maximo de descargas permitidas."
        && NPaquetesDescargados == 0;

    /// <summary>
    /// A TipoDeConsulta of " Metadata " matches "metadata". An Emitidos row then needs
    /// includeEmitted, and a Recibidos row needs includeReceived.
    /// </summary>
    public bool MatchesAutomation(string queryType, bool includeEmitted, bool includeReceived)
        => string.Equals(TipoDeConsulta?.Trim(), queryType?.Trim(), StringComparison.OrdinalIgnoreCase)
            && (Direction == "Emitidos" ? includeEmitted : includeReceived);
}
public sealed record WsSatQueryRequest(string Mac, string RfcContribuyente);
public sealed record WsSatCreateRequest(
    string Mac,
    string RfcContribuyente,
    string RfcReceptor,
    string RfcEmisor,
    DateTime FechaD,
    TimeSpan TiempoD,
    DateTime FechaH,
    TimeSpan TiempoH,
    string TipoComprobante,
    string EstadoComprobante,
    string TipoConsulta);
