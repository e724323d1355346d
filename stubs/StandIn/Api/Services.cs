// Stand-in for the vendor's HTTPS API (see Program.cs): notification, support-mail, duplicate-check
// and XML-synchronization routes.
using System.IO.Compression;
using System.Text.Json;
using ObleNo.Contracts;
using ObleNo.Contracts.Support;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// Notifications and fiscal alerts of a taxpayer (read, status changes, alerts kept once per
/// deduplication key), support mails (kept and written to the log), the SAT-portal duplicate check
/// (which portal documents the store lacks) and the desktop's XML synchronization: the stored XML
/// a device has not taken yet, and the ZIP that hands them over.
/// </summary>
public static class Services
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("Notificaciones/NotificacionesR", (Req q, CfdiStore s) => Reply.Ok(Notifications(s, q.Rfc, fiscal: false)));
        api.MapPost("Notificaciones/AlertasFiscalesR", (Req q, CfdiStore s) => Reply.Ok(Notifications(s, q.Rfc, fiscal: true)));
        api.MapPost("Notificaciones/NotificacionesU", (AlertRequest q, CfdiStore s) => SetStatus(s, q, fiscal: false));
        api.MapPost("Notificaciones/AlertasFiscalesU", (AlertRequest q, CfdiStore s) => SetStatus(s, q, fiscal: true));
        api.MapPost("Notificaciones/AlertasFiscalesC", (AlertRequest q, CfdiStore s) => Upsert(s, q));
        api.MapPost("Mail/soporte", (SupportMailRequest q, CfdiStore s, ILogger<SupportMailRequest> log) =>
        {
            var sizes = new List<string>();
            foreach (var a in q.Adjuntos ?? [])
            {
                var bytes = new byte[a.ContenidoBase64.Length];
                if (!Convert.TryFromBase64String(a.ContenidoBase64, bytes, out var length)) return Reply.Fail<object>($"El adjunto {a.NombreArchivo} no es base64 válido.");
                sizes.Add($"{a.NombreArchivo} ({length:N0} bytes)");
            }
            s.SupportMails.Enqueue(q);
            var number = s.SupportMails.Count;
            log.LogWarning("Soporte #{Number} del equipo {Mac}: {Solicitud}\n{Comentario}\nAdjuntos: {Adjuntos}", number, q.Mac, q.Solicitud, q.Comentario,
                sizes.Count == 0 ? "ninguno" : string.Join(", ", sizes));
            return new ApiReply<object> { Exito = 1, Mensaje = $"Solicitud de soporte #{number} recibida ({q.Solicitud})." };
        });
        api.MapPost("CfdiXml/ValidarNoDuplicados", (JsonElement body, CfdiStore s) =>
        {
            var documents = Property(body, "lst") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().ToList() : [];
            return Reply.Ok(documents.Where(d => Property(d, "folioFiscal") is not { ValueKind: JsonValueKind.String } uuid
                || s.Find(uuid.GetString()!) is null && !s.Retentions.ContainsKey(uuid.GetString()!.Trim())).ToList());
        });
        api.MapGet("DownloadXml/DownloadXmlFilePendingM", (string? RfcContribuyente, string? MAC, string? Portal, CfdiStore s) =>
        {
            var rfc = (RfcContribuyente ?? "").Trim().ToUpperInvariant();
            var items = Held(s, rfc, Portal).Where(x => !s.Downloaded.ContainsKey($"{MAC}|{rfc}|{x.UUID}")).ToList();
            return new XmlBatch { MAC = MAC ?? "", lstXml = items };
        });
        api.MapPost("DownloadXml/DownloadXml", (XmlBatch q, CfdiStore s) => Zip(s, q, "Facturas"));
        api.MapPost("DownloadXml/DownloadXmlRP", (XmlBatch q, CfdiStore s) => Zip(s, q, "Retenciones"));
    }

    public static List<Notificacion> Notifications(CfdiStore s, string rfc, bool fiscal)
    {
        lock (s.Estado.Notificaciones)
            return s.Estado.Notificaciones.Where(x => x.IsFiscalAlert == fiscal && x.RfcContribuyente.Equals(rfc, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static ApiReply<object> SetStatus(CfdiStore s, AlertRequest q, bool fiscal)
    {
        lock (s.Estado.Notificaciones)
        {
            var item = s.Estado.Notificaciones.FirstOrDefault(x => x.ID == q.ID && x.IsFiscalAlert == fiscal && x.RfcContribuyente.Equals(q.RfcContribuyente, StringComparison.OrdinalIgnoreCase));
            if (item is null) return Reply.Fail<object>($"La notificación {q.ID} no existe para {q.RfcContribuyente}.");
            item.Estatus = q.Estatus ?? "";
            return new() { Exito = 1, Mensaje = $"Notificación {q.ID} marcada como {item.Estatus}." };
        }
    }

    /// <summary>A fiscal alert is kept once per taxpayer and deduplication key; a repeat counts and reopens it.</summary>
    private static ApiReply<object> Upsert(CfdiStore s, AlertRequest q)
    {
        var rfc = (q.RfcContribuyente ?? "").Trim().ToUpperInvariant();
        if (rfc.Length == 0 || string.IsNullOrWhiteSpace(q.ClaveDeduplicacion)) return Reply.Fail<object>("La alerta requiere contribuyente y clave de deduplicación.");
        var now = DateTime.Now;
        lock (s.Estado.Notificaciones)
        {
            var item = s.Estado.Notificaciones.FirstOrDefault(x => x.IsFiscalAlert && x.RfcContribuyente == rfc && x.ClaveDeduplicacion == q.ClaveDeduplicacion);
            if (item is null)
            {
                item = new Notificacion { ID = s.Estado.Notificaciones.Select(x => x.ID).DefaultIfEmpty().Max() + 1, RfcContribuyente = rfc, IsFiscalAlert = true, FechaPrimera = now, Ocurrencias = 0 };
                s.Estado.Notificaciones.Add(item);
            }
            item.Tipo = q.Tipo ?? ""; item.Severidad = q.Severidad ?? ""; item.Modulo = q.Modulo ?? ""; item.Titulo = q.Titulo ?? ""; item.Mensaje = q.Mensaje ?? "";
            item.Ruta = q.Ruta ?? ""; item.ContextoJson = q.ContextoJson ?? "{}"; item.ClaveDeduplicacion = q.ClaveDeduplicacion;
            item.Ocurrencias++; item.FechaUltima = now; item.Fecha = Rows.Date(now); item.Estatus = "PENDIENTE";
            return new() { Exito = 1, Mensaje = $"Alerta {item.ID} registrada ({item.Ocurrencias} ocurrencias)." };
        }
    }

    /// <summary>The XML the store holds for the taxpayer in one portal, as synchronization items.</summary>
    private static IEnumerable<XmlItem> Held(CfdiStore s, string rfc, string? portal) => portal switch
    {
        "Facturas" => s.Of(rfc).Select(x => new XmlItem(x.R.Uuid, x.R.TipoDeComprobante, x.R.Fecha.Year, x.R.Fecha.Month, rfc, x.Dir)),
        "Retenciones" => s.Retentions.Values.Where(x => x.Direction(rfc) != "").OrderBy(x => x.Fecha)
            .Select(x => new XmlItem(x.Uuid, "R", x.Fecha.Year, x.Fecha.Month, rfc, x.Direction(rfc))),
        _ => [],
    };

    /// <summary>A ZIP with one &lt;UUID&gt;.xml entry per requested XML the store holds; those are then taken by that device.</summary>
    private static XmlBatch Zip(CfdiStore s, XmlBatch q, string portal)
    {
        var found = new List<XmlItem>();
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var item in q.lstXml ?? [])
            {
                var rfc = (item.RfcContribuyente ?? "").Trim().ToUpperInvariant();
                var xml = portal == "Facturas"
                    ? s.Find(item.UUID ?? "") is { } r && r.Direction(rfc) != "" ? r.Xml : null
                    : s.Retentions.GetValueOrDefault(item.UUID ?? "") is { } t && t.Direction(rfc) != "" ? t.Xml : null;
                if (xml is null || found.Any(x => x.UUID.Equals(item.UUID, StringComparison.OrdinalIgnoreCase))) continue;
                using (var entry = zip.CreateEntry(item.UUID!.ToUpperInvariant() + ".xml").Open()) entry.Write(xml);
                found.Add(item);
            }
        if (found.Count == 0) return new XmlBatch { Exito = 0, Mensaje = $"El almacén no tiene ninguno de los {q.lstXml?.Count ?? 0} XML de {portal} solicitados.", MAC = q.MAC };
        foreach (var item in found) s.Downloaded[$"{q.MAC}|{item.RfcContribuyente?.Trim().ToUpperInvariant()}|{item.UUID}"] = DateTime.Now;
        return new XmlBatch { Mensaje = $"{found.Count} XML de {portal}.", MAC = q.MAC, lstXml = found, ZipXml = memory.ToArray() };
    }

    private static JsonElement? Property(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.EnumerateObject().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: not JsonValueKind.Undefined } p
            ? p.Value : null;
}

/// <summary>The bodies of the notification routes: a status change (ID, Estatus) or a fiscal alert.</summary>
public sealed record AlertRequest(string? Mac, long ID, string? Estatus, string? RfcContribuyente, string? Tipo, string? Severidad, string? Modulo,
    string? Titulo, string? Mensaje, string? Ruta, string? ContextoJson, string? ClaveDeduplicacion);

public sealed record XmlItem(string UUID, string TipoDeComprobante, int EjercicioCFDI, int PeriodoCFDI, string? RfcContribuyente, string TipoConsulta);

public sealed class XmlBatch
{
    public int Exito { get; set; } = 1;
    public string Mensaje { get; set; } = "";
    public string? MAC { get; set; }
    public List<XmlItem> lstXml { get; set; } = [];
    public byte[] ZipXml { get; set; } = [];
}
