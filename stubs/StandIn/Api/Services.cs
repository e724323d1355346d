// Stand-in for the vendor's HTTPS API (see Program.cs): notification, duplicate-check and XML-sync listing routes.
using System.Text.Json;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// Notifications and fiscal alerts of a taxpayer, the SAT-portal duplicate check (which portal
/// documents the store lacks) and the list of stored XML for the desktop's XML synchronization.
/// </summary>
public static class Services
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("Notificaciones/NotificacionesR", (Req q, CfdiStore s) => Reply.Ok(Notifications(s, q.Rfc, fiscal: false)));
        api.MapPost("Notificaciones/AlertasFiscalesR", (Req q, CfdiStore s) => Reply.Ok(Notifications(s, q.Rfc, fiscal: true)));
        api.MapPost("CfdiXml/ValidarNoDuplicados", (JsonElement body, CfdiStore s) =>
        {
            var documents = Property(body, "lst") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().ToList() : [];
            return Reply.Ok(documents.Where(d => Property(d, "folioFiscal") is not { ValueKind: JsonValueKind.String } uuid || s.Find(uuid.GetString()!) is null).ToList());
        });
        api.MapGet("DownloadXml/DownloadXmlFilePendingM", (string? RfcContribuyente, string? MAC, string? Portal, CfdiStore s) =>
        {
            var rfc = (RfcContribuyente ?? "").Trim().ToUpperInvariant();
            // The store holds invoices (CFDI 4.0) only; retention CFDI would come through the Retenciones portal.
            var items = Portal == "Facturas" ? s.Of(rfc).Select(x => new
            {
                UUID = x.R.Uuid, x.R.TipoDeComprobante, EjercicioCFDI = x.R.Fecha.Year, PeriodoCFDI = x.R.Fecha.Month, RfcContribuyente = rfc, TipoConsulta = x.Dir,
            }).ToList<object>() : [];
            return new { Exito = 1, Mensaje = "", MAC = MAC ?? "", lstXml = items, ZipXml = Array.Empty<byte>() };
        });
    }

    public static List<Notificacion> Notifications(CfdiStore s, string rfc, bool fiscal)
    {
        lock (s.Estado.Notificaciones)
            return s.Estado.Notificaciones.Where(x => x.IsFiscalAlert == fiscal && x.RfcContribuyente.Equals(rfc, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static JsonElement? Property(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.EnumerateObject().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: not JsonValueKind.Undefined } p
            ? p.Value : null;
}
