// Stand-in for the vendor's HTTPS API (see Program.cs): the SAT bulk-download web service requests.
using System.Text.Json.Serialization;
using ObleNo.Contracts;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// WS SAT requests: a new request takes the CFDI of its range, direction, counterparty, type and
/// status from the store (metadata requests also the CFDI the SAT lists without XML); verifying
/// moves it from Aceptada to Terminada (or Rechazada when it found nothing) with its CFDI count and
/// packages, and downloading marks its packages as downloaded.
/// </summary>
public static class WsSatRequests
{
    /// <summary>The SAT packs up to 200,000 XML or 1,000,000 metadata rows per package.</summary>
    private static int Packages(WsSatSolicitud x) => x.TipoDeConsulta == "Metadata" ? (x.NumeroCFDIs + 999_999) / 1_000_000 : (x.NumeroCFDIs + 199_999) / 200_000;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("WsSAT/SolicitudesR", (Req q, CfdiStore s) =>
        {
            lock (s.WsSat) return Reply.Ok(s.WsSat.Where(x => x.RfcContribuyente == q.Rfc).ToList());
        });
        api.MapPost("WsSAT/SolicitudesC", (WsSatCreate q, CfdiStore s) =>
        {
            var rfc = (q.RfcContribuyente ?? "").Trim().ToUpperInvariant();
            if (rfc.Length == 0) return Reply.Fail<object>("Falta el RFC del contribuyente.");
            var issuer = (q.RfcEmisor ?? "").Trim().ToUpperInvariant();
            var receiver = (q.RfcReceptor ?? "").Trim().ToUpperInvariant();
            var direction = issuer == rfc ? "Emitidos" : "Recibidos";
            var counterparty = direction == "Emitidos" ? receiver : issuer;
            DateTime from = q.FechaD.Date + q.TiempoD, to = q.FechaH.Date + q.TiempoH;
            if (from > to) return Reply.Fail<object>("El rango de la solicitud no es válido.");
            var type = q.TipoComprobante switch { "Ingreso" => "I", "Egreso" => "E", "Pago" => "P", "Traslado" => "T", "Nomina" => "N", _ => "" };
            bool Matches(string dir, string other, DateTime date, string voucher, bool cancelled) =>
                dir == direction && (counterparty.Length == 0 || other.Equals(counterparty, StringComparison.OrdinalIgnoreCase)) && date >= from && date <= to
                && (type.Length == 0 || voucher == type) && q.EstadoComprobante switch { "Vigente" => !cancelled, "Cancelado" => cancelled, _ => true };
            var uuids = s.Of(rfc).Where(x => Matches(x.Dir, x.R.Counterparty(rfc).Rfc, x.R.Fecha, x.R.TipoDeComprobante, x.R.Cancelado)).Select(x => x.R.Uuid).ToList();
            if (q.TipoConsulta == "Metadata")
                foreach (var m in s.Estado.Metadatos.Where(m => s.Find(m.UUID) is null))
                {
                    var dir = m.RfcEmisor.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Emitidos" : m.RfcReceptor.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Recibidos" : "";
                    if (Matches(dir, dir == "Emitidos" ? m.RfcReceptor : m.RfcEmisor, m.FechaEmision, m.EfectoComprobante, m.Estatus == "Cancelado")) uuids.Add(m.UUID);
                }
            lock (s.WsSat)
            {
                var request = new WsSatSolicitud
                {
                    Id = s.WsSat.Count + 1, RfcContribuyente = rfc, RfcEmisor = issuer, RfcReceptor = receiver, IdSolicitud = Guid.NewGuid().ToString(),
                    WsSatEstadoSolicitud = "Aceptada", WsSatCodigoEstadoSolicitud = "5000", Mensaje = "Solicitud Aceptada", FechaSolicitud = Rows.Date(DateTime.Now),
                    FechaInicial = q.FechaD.Date, TiempoInicial = q.TiempoD, FechaFinal = q.FechaH.Date, TiempoFinal = q.TiempoH,
                    EstadoDeComprobante = q.EstadoComprobante ?? "", TipoDeComprobante = q.TipoComprobante ?? "", TipoDeConsulta = q.TipoConsulta ?? "", Uuids = uuids,
                };
                s.WsSat.Add(request);
                return new ApiReply<object> { Exito = 1, Mensaje = $"Solicitud {request.IdSolicitud} aceptada." };
            }
        });
        api.MapPost("WsSAT/SolicitudesV", (WsSatSolicitud q, CfdiStore s) =>
        {
            lock (s.WsSat)
            {
                var x = s.WsSat.FirstOrDefault(r => r.Id == q.Id && r.RfcContribuyente.Equals(q.RfcContribuyente, StringComparison.OrdinalIgnoreCase));
                if (x is null) return Reply.Fail<object>($"La solicitud {q.Id} no existe.");
                if (x.WsSatEstadoSolicitud is "Aceptada" or "EnProceso")
                {
                    // A request is finished at its first verification here, counting the UUIDs it
                    // took when it was created; the SAT web service may instead report it as
                    // EnProceso over several verifications before it is Terminada.
                    x.NumeroCFDIs = x.Uuids.Count;
                    (x.WsSatEstadoSolicitud, x.WsSatCodigoEstadoSolicitud) = x.NumeroCFDIs == 0 ? ("Rechazada", "5004") : ("Terminada", "5000");
                    if (x.NumeroCFDIs == 0) x.Mensaje = "No se encontró la información";
                    return new ApiReply<object> { Exito = 1, Mensaje = $"Solicitud {x.IdSolicitud}: {x.WsSatEstadoSolicitud}, {x.NumeroCFDIs} CFDI en {Packages(x)} paquetes." };
                }
                if (x.WsSatEstadoSolicitud == "Terminada" && x.NPaquetesDescargados == 0)
                {
                    x.NPaquetesDescargados = Packages(x);
                    return new ApiReply<object> { Exito = 1, Mensaje = $"Solicitud {x.IdSolicitud}: {x.NPaquetesDescargados} paquetes descargados con {x.NumeroCFDIs} CFDI." };
                }
                return Reply.Fail<object>($"La solicitud {x.IdSolicitud} está {x.WsSatEstadoSolicitud} y no admite otra descarga.");
            }
        });
    }
}

public sealed record WsSatCreate(string? Mac, string? RfcContribuyente, string? RfcReceptor, string? RfcEmisor, DateTime FechaD, TimeSpan TiempoD,
    DateTime FechaH, TimeSpan TiempoH, string? TipoComprobante, string? EstadoComprobante, string? TipoConsulta);

/// <summary>A WS SAT request as the desktop lists it, with the UUIDs it took from the store.</summary>
public sealed class WsSatSolicitud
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
    [JsonIgnore] public List<string> Uuids { get; set; } = [];
}
