// A plain stand-in for the two SAT portals that WindowsSatPortalAutomation drives: the CFDI portal
// (portalcfdi.facturaelectronica.sat.gob.mx) and the retentions portal
// (prodretencioncontribuyente.clouda.sat.gob.mx), served by this app on 443 and told apart by the
// Host header. Pages carry the ids and selectors the automation uses; every result comes from the
// CFDI store (plus the XML of data/portal/ that only the SAT holds), filtered by the form.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using StandIn.Store;

namespace StandIn.Sat;

public static class SatPortal
{
    public const string InvoiceHost = "portalcfdi.facturaelectronica.sat.gob.mx";
    public const string RetentionHost = "prodretencioncontribuyente.clouda.sat.gob.mx";

    public static void Map(WebApplication app)
    {
        var data = new PortalData(app.Services.GetRequiredService<CfdiStore>());
        InvoicePortal.Map(app.MapGroup("/").RequireHost(InvoiceHost), data);
        RetentionPortal.Map(app.MapGroup("/").RequireHost(RetentionHost), data);
    }

    public static IResult Html(string title, string body, string? rfc = null)
    {
        var header = rfc is null ? "" :
            $"<p><span id=\"ctl00_LblRfcAutenticado\">RFC Autenticado: {E(rfc)}</span> · " +
            $"<a href=\"https://{InvoiceHost}/ConsultaEmisor.aspx\">Facturas emitidas</a> · " +
            $"<a href=\"https://{InvoiceHost}/ConsultaReceptor.aspx\">Facturas recibidas</a> · " +
            $"<a href=\"https://{RetentionHost}/ConsultaEmisor\">Retenciones emitidas</a> · " +
            $"<a href=\"https://{RetentionHost}/ConsultaReceptor\">Retenciones recibidas</a></p>";
        return Results.Content($"<!DOCTYPE html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>{header}<h1>{E(title)}</h1>{body}</body></html>",
            "text/html; charset=utf-8");
    }

    public static string E(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>A select with the given (value, text) options; the posted value (or the default) stays selected.</summary>
    public static string Select(string id, IEnumerable<(string Value, string Text)> options, string selected) =>
        $"<select id=\"{id}\" name=\"{id}\">" + string.Concat(options.Select(o =>
            $"<option value=\"{E(o.Value)}\"{(o.Value == selected ? " selected" : "")}>{E(o.Text)}</option>")) + "</select>";

    /// <summary>Options from..to, valued by the plain number and shown zero-padded.</summary>
    public static IEnumerable<(string, string)> Numbers(int from, int to) =>
        Enumerable.Range(from, to - from + 1).Select(i => (i.ToString(CultureInfo.InvariantCulture), i.ToString("D2", CultureInfo.InvariantCulture)));

    public static string Input(string id, string value) => $"<input id=\"{id}\" name=\"{id}\" value=\"{E(value)}\">";

    public static int Int(string value, int fallback) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public static DateTime? Date(string value) =>
        DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null;

    public static string Money(decimal value) => "$" + value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>The complement bits a document carries, on the values of the portal's #ddlComplementos.</summary>
    public static string Complements(IReadOnlyDictionary<int, string> named, int bits, string selected) =>
        Select("ddlComplementos", new[] { ("-1", "Todos") }.Concat(Enumerable.Range(0, bits).Select(i =>
            ((1L << i).ToString(CultureInfo.InvariantCulture), named.GetValueOrDefault(i, $"Otro complemento ({i})")))), selected);
}

/// <summary>One browser session of the portals: the captcha it was shown and the RFC it signed in with.</summary>
public sealed class SatSession
{
    public string Captcha = "";
    public byte[] CaptchaImage = [];
    public string Rfc = "";
    public bool Authenticated => Rfc.Length > 0;
}

/// <summary>
/// Sessions by cookie. The cookie is set for .sat.gob.mx, so one sign-in serves both portals (the
/// SAT's single sign-on).
/// </summary>
public static class SatSessions
{
    private const string Cookie = "SATSESSION";
    private static readonly ConcurrentDictionary<string, SatSession> all = new();

    public static SatSession Of(HttpContext ctx)
    {
        if (ctx.Request.Cookies[Cookie] is { } id && all.TryGetValue(id, out var known)) return known;
        id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var session = all[id] = new SatSession();
        ctx.Response.Cookies.Append(Cookie, id, new CookieOptions { Domain = ".sat.gob.mx", Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Lax });
        return session;
    }

    public static SatSession? Existing(HttpContext ctx) =>
        ctx.Request.Cookies[Cookie] is { } id && all.TryGetValue(id, out var session) ? session : null;

    /// <summary>The code drawn in a captcha image this stand-in issued (what a person reads off the image).</summary>
    public static string? CaptchaShownIn(byte[] image) =>
        all.Values.FirstOrDefault(x => x.CaptchaImage.Length > 0 && x.CaptchaImage.AsSpan().SequenceEqual(image))?.Captcha;
}
