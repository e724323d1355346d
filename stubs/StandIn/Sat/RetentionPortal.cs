// Stands in for the SAT retentions portal (prodretencioncontribuyente.clouda.sat.gob.mx): the issued
// and received retention searches (ConsultaEmisor / ConsultaReceptor, signed in through the CFDI
// portal's session) and the XML, sent as a file download.
using System.Globalization;
using static StandIn.Sat.SatPortal;

namespace StandIn.Sat;

public static class RetentionPortal
{
    private static readonly Dictionary<int, string> Named = new() { [1] = "Estándar", [17] = "Timbre Fiscal Digital" };
    private const string Login = "https://" + InvoiceHost + "/";

    public static void Map(RouteGroupBuilder portal, PortalData data)
    {
        portal.MapMethods("/ConsultaEmisor", ["GET", "POST"], (HttpRequest request) => Query(request, data, issued: true));
        portal.MapMethods("/ConsultaReceptor", ["GET", "POST"], (HttpRequest request) => Query(request, data, issued: false));
        portal.MapGet("/DescargarXml", (HttpContext ctx) =>
        {
            if (SatSessions.Existing(ctx) is not { Authenticated: true } session) return Results.Redirect(Login);
            var uuid = ctx.Request.Query["uuid"].ToString().Trim();
            var record = data.Retentions.FirstOrDefault(x => x.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase)
                && (x.EmisorRfc == session.Rfc || x.ReceptorRfc == session.Rfc));
            return record is null ? Results.NotFound() : Results.File(record.Xml, "application/xml", record.Uuid + ".xml");
        });
    }

    private static async Task<IResult> Query(HttpRequest request, PortalData data, bool issued)
    {
        if (SatSessions.Existing(request.HttpContext) is not { Authenticated: true } session) return Results.Redirect(Login);
        var form = HttpMethods.IsPost(request.Method) ? await request.ReadFormAsync() : null;
        string V(string id, string fallback = "") => form?[id].ToString().Trim() is { Length: > 0 } v ? v : fallback;
        string Clock(string h, string m, string s, bool end) =>
            Select(h, Numbers(0, 23), V(h, end ? "23" : "0")) + ":" + Select(m, Numbers(0, 59), V(m, end ? "59" : "0")) + ":" + Select(s, Numbers(0, 59), V(s, end ? "59" : "0"));
        TimeSpan from = new(Int(V("selHorIni"), 0), Int(V("selMinIni"), 0), Int(V("selSegIni"), 0));
        TimeSpan to = new(Int(V("selHorFin"), 23), Int(V("selMinFin"), 59), Int(V("selSegFin"), 59));
        var today = DateTime.Today;

        var filters = issued
            ? $"<p>Fecha inicial {Input("fecIniEmi", V("fecIniEmi"))} Fecha final {Input("fecFinEmi", V("fecFinEmi"))} RFC receptor {Input("txtReceptor", V("txtReceptor"))}</p>"
            : $"<p>Año {Select("selAnio", Enumerable.Range(2014, today.Year - 2013).Select(y => (y.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture))), V("selAnio", today.Year.ToString(CultureInfo.InvariantCulture)))}" +
              $" Mes {Select("selMes", Numbers(1, 12), V("selMes", today.Month.ToString(CultureInfo.InvariantCulture)))}" +
              $" Día {Select("selDia", new[] { ("0", "Todos") }.Concat(Numbers(1, 31)), V("selDia", "0"))} RFC emisor {Input("txtEmisor", V("txtEmisor"))}</p>";

        var results = "";
        if (form is not null)
        {
            var rows = data.Retentions.Where(r => (issued ? r.EmisorRfc : r.ReceptorRfc) == session.Rfc);
            if (issued)
            {
                var counterparty = V("txtReceptor");
                DateTime? start = Date(V("fecIniEmi")) + from, end = Date(V("fecFinEmi")) + to;
                rows = rows.Where(r => r.Fecha >= start && r.Fecha <= end && (counterparty.Length == 0 || r.ReceptorRfc.Equals(counterparty, StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                int year = Int(V("selAnio"), 0), month = Int(V("selMes"), 0), day = Int(V("selDia"), 0);
                var counterparty = V("txtEmisor");
                rows = rows.Where(r => r.Fecha.Year == year && r.Fecha.Month == month && (day == 0 || r.Fecha.Day == day)
                    && r.Fecha.TimeOfDay >= from && r.Fecha.TimeOfDay <= to && (counterparty.Length == 0 || r.EmisorRfc.Equals(counterparty, StringComparison.OrdinalIgnoreCase)));
            }
            if (long.TryParse(V("ddlComplementos"), out var complement) && complement > 0)
                rows = rows.Where(r => ((1L << 17 | (r.Complemento ? 0 : 1L << 1)) & complement) != 0);
            results = Table(rows.OrderBy(r => r.Fecha).ToList());
        }

        return Html(issued ? "Consulta de retenciones emitidas" : "Consulta de retenciones recibidas", $"""
            <form method="post">
            <p><label><input type="radio" id="rbtnFiltros" name="modo" value="filtros"> Búsqueda por filtros</label></p>
            {filters}
            <p>Hora inicial {Clock("selHorIni", "selMinIni", "selSegIni", false)} Hora final {Clock("selHorFin", "selMinFin", "selSegFin", true)}</p>
            <p>Complemento {Complements(Named, 18, V("ddlComplementos", "-1"))}</p>
            <p><button type="submit">Buscar CFDI</button></p>
            </form>
            {results}
            """, session.Rfc);
    }

    private static string Table(List<Retencion> rows)
    {
        if (rows.Count == 0) return "<p>No se encontraron registros con los filtros indicados.</p>";
        var notice = rows.Count > 500 ? "<p>Su consulta solo muestra los primeros 500 registros.</p>" : "";
        var header = string.Concat(new[] { "#", "Acciones", "Folio Fiscal", "RFC Emisor", "Razón Social Emisor", "RFC Receptor", "Razón Social Receptor",
            "Fecha de Emisión", "Fecha de Certificación", "PAC que Certificó", "Total", "Estado" }.Select(x => $"<th>{E(x)}</th>"));
        var body = string.Concat(rows.Take(500).Select((r, i) =>
            $"<tr><td>{i + 1}</td><td><a title=\"Descargar XML\" href=\"/DescargarXml?uuid={r.Uuid}\">XML</a></td>" +
            string.Concat(new[] { r.Uuid, r.EmisorRfc, r.EmisorNombre, r.ReceptorRfc, r.ReceptorNombre, r.Fecha.ToString("s"), r.FechaTimbrado.ToString("s"),
                r.RfcPac, Money(r.Total), r.Cancelado ? "Cancelado" : "Activo" }.Select(x => $"<td>{E(x)}</td>")) + "</tr>"));
        return $"{notice}<div id=\"divRetenciones\"><table><thead><tr>{header}</tr></thead><tbody>{body}</tbody></table></div>";
    }
}
