// Stands in for the SAT CFDI portal (portalcfdi.facturaelectronica.sat.gob.mx): sign-in with CIEC and
// captcha or with e.firma (the RFC is read from the certificate), the signed-in page, the issued and
// received CFDI searches (ConsultaEmisor.aspx / ConsultaReceptor.aspx) and the XML download
// (RecuperaCfdi.aspx), which needs the session cookie.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using StandIn.Store;
using static StandIn.Sat.SatPortal;

namespace StandIn.Sat;

public static class InvoicePortal
{
    // The #ddlComplementos bits this store can tell apart; the others match no stored CFDI.
    private static readonly Dictionary<int, string> Named = new()
    {
        [3] = "Estándar", [37] = "Recibo de Pago de Salarios 1.2", [39] = "Recepción de Pagos", [41] = "Timbre Fiscal Digital",
    };
    private static readonly Dictionary<string, string> Efectos = new() { ["I"] = "Ingreso", ["E"] = "Egreso", ["P"] = "Pago", ["N"] = "Nómina", ["T"] = "Traslado" };

    public static void Map(RouteGroupBuilder portal, PortalData data)
    {
        portal.MapGet("/", (HttpContext ctx) =>
        {
            var session = SatSessions.Of(ctx);
            if (session.Authenticated) return Html("Factura electrónica", "<p>Consulta tus facturas y retenciones con los enlaces de arriba.</p>", session.Rfc);
            return ctx.Request.Query["fiel"] == "1" ? Fiel("") : Login(session, "");
        });
        portal.MapPost("/", async (HttpContext ctx) =>
        {
            var session = SatSessions.Of(ctx);
            var form = await ctx.Request.ReadFormAsync();
            return ctx.Request.Query["fiel"] == "1" ? await SignInWithFiel(session, form) : SignInWithCiec(session, form);
        });
        portal.MapMethods("/ConsultaEmisor.aspx", ["GET", "POST"], (HttpRequest request) => Query(request, data, issued: true));
        portal.MapMethods("/ConsultaReceptor.aspx", ["GET", "POST"], (HttpRequest request) => Query(request, data, issued: false));
        portal.MapGet("/RecuperaCfdi.aspx", (HttpContext ctx) =>
        {
            if (SatSessions.Existing(ctx) is not { Authenticated: true } session) return Results.Redirect("/");
            var uuid = ctx.Request.Query["Datos"].ToString().Trim();
            var record = data.Invoices.FirstOrDefault(x => x.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase) && x.Direction(session.Rfc) != "");
            return record is null ? Results.NotFound() : Results.Bytes(record.Xml, "text/xml");
        });
    }

    private static string Error(string message) => message.Length == 0 ? "" : $"<div id=\"msgError\" role=\"alert\">{E(message)}</div>";

    private static IResult Login(SatSession session, string error)
    {
        session.Captcha = Captcha.NewCode();
        session.CaptchaImage = Captcha.Png(session.Captcha);
        return Html("Acceso por contraseña", Error(error) + $"""
            <form method="post" action="/">
            <p><label>RFC <input id="rfc" name="rfc"></label></p>
            <p><label>Contraseña <input id="password" name="password" type="password"></label></p>
            <div id="divCaptcha"><img alt="Código de seguridad" src="data:image/png;base64,{Convert.ToBase64String(session.CaptchaImage)}"></div>
            <p><label>Captura el código de la imagen <input id="userCaptcha" name="userCaptcha" autocomplete="off"></label></p>
            <p><input type="submit" id="submit" value="Enviar"></p>
            </form>
            <p><a id="buttonFiel" href="/?fiel=1">e.firma</a></p>
            """);
    }

    private static IResult Fiel(string error) => Html("Acceso con e.firma", Error(error) + """
        <form method="post" action="/?fiel=1" enctype="multipart/form-data">
        <p><label>Certificado (.cer) <input type="file" id="fileCertificate" name="certificate" accept=".cer"></label></p>
        <p><label>Clave privada (.key) <input type="file" id="filePrivateKey" name="privateKey" accept=".key"></label></p>
        <p><label>Contraseña de clave privada <input type="password" id="privateKeyPassword" name="privateKeyPassword"></label></p>
        <p><input type="submit" id="submit" value="Enviar" disabled></p>
        </form>
        <script>
        var f = document.forms[0];
        f.oninput = f.onchange = function () { document.getElementById('submit').disabled = !(f.certificate.value && f.privateKey.value && f.privateKeyPassword.value); };
        </script>
        """);

    private static IResult SignInWithCiec(SatSession session, IFormCollection form)
    {
        var rfc = form["rfc"].ToString().Trim().ToUpperInvariant();
        var expected = session.Captcha;
        session.Captcha = "";
        // Any non-empty password is accepted and becomes a session for the typed RFC, provided the
        // captcha matches; the SAT portal instead checks the CIEC password against that RFC and
        // refuses a wrong one.
        if (rfc.Length == 0 || form["password"].ToString().Length == 0) return Login(session, "Captura tu RFC y tu contraseña.");
        if (expected.Length == 0 || !form["userCaptcha"].ToString().Trim().Equals(expected, StringComparison.OrdinalIgnoreCase))
            return Login(session, "El código de la imagen (captcha) no es correcto.");
        session.Rfc = rfc;
        return Results.Redirect("/");
    }

    private static async Task<IResult> SignInWithFiel(SatSession session, IFormCollection form)
    {
        if (form.Files["certificate"] is not { Length: > 0 } cer || form.Files["privateKey"] is not { Length: > 0 } key)
            return Fiel("Selecciona el certificado (.cer) y la clave privada (.key).");
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(await Bytes(cer));
            var keyBytes = await Bytes(key);
            using var rsa = RSA.Create();
            try { rsa.ImportEncryptedPkcs8PrivateKey(form["privateKeyPassword"].ToString(), keyBytes, out _); }
            catch (CryptographicException) { return Fiel("La contraseña de la clave privada es incorrecta."); }
            // Only two checks are made here: that the private key opens with its password and
            // matches the certificate's modulus, and that the certificate carries an RFC. The
            // certificate's issuer, validity dates and revocation are not checked, whereas the SAT
            // accepts only a current e.firma certificate it issued itself.
            if (certificate.GetRSAPublicKey()?.ExportParameters(false).Modulus is not { } modulus || !modulus.AsSpan().SequenceEqual(rsa.ExportParameters(false).Modulus))
                return Fiel("El certificado no corresponde con la clave privada.");
            // SAT certificates carry "RFC / CURP" in x500UniqueIdentifier (2.5.4.45).
            var rfc = certificate.SubjectName.EnumerateRelativeDistinguishedNames()
                .FirstOrDefault(x => !x.HasMultipleElements && x.GetSingleElementType().Value == "2.5.4.45")?.GetSingleElementValue()?.Split('/')[0].Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(rfc)) return Fiel("El certificado no contiene un RFC.");
            session.Rfc = rfc;
            return Results.Redirect("/");
        }
        catch (CryptographicException) { return Fiel("El certificado no es válido."); }
    }

    private static async Task<byte[]> Bytes(IFormFile file)
    {
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private static async Task<IResult> Query(HttpRequest request, PortalData data, bool issued)
    {
        if (SatSessions.Existing(request.HttpContext) is not { Authenticated: true } session) return Results.Redirect("/");
        var form = HttpMethods.IsPost(request.Method) ? await request.ReadFormAsync() : null;
        string V(string id, string fallback = "") => form?[id].ToString().Trim() is { Length: > 0 } v ? v : fallback;
        string Clock(string prefix, string suffix, bool end) =>
            Select(prefix + "Hora" + suffix, Numbers(0, 23), V(prefix + "Hora" + suffix, end ? "23" : "0")) + ":" +
            Select(prefix + "Minuto" + suffix, Numbers(0, 59), V(prefix + "Minuto" + suffix, end ? "59" : "0")) + ":" +
            Select(prefix + "Segundo" + suffix, Numbers(0, 59), V(prefix + "Segundo" + suffix, end ? "59" : "0"));
        TimeSpan Time(string prefix, string suffix) =>
            new(Int(V(prefix + "Hora" + suffix), 0), Int(V(prefix + "Minuto" + suffix), 0), Int(V(prefix + "Segundo" + suffix), 0));
        const string issuedFrom = "ctl00_MainContent_CldFechaInicial2_", issuedTo = "ctl00_MainContent_CldFechaFinal2_", received = "ctl00_MainContent_CldFecha_";
        var byUuid = V("modo", "uuid") == "uuid";
        var today = DateTime.Today;

        var filters = issued
            ? $"""
              <p>Fecha inicial {Input(issuedFrom + "Calendario_text", V(issuedFrom + "Calendario_text"))} {Clock(issuedFrom + "Ddl", "", false)}</p>
              <p>Fecha final {Input(issuedTo + "Calendario_text", V(issuedTo + "Calendario_text"))} {Clock(issuedTo + "Ddl", "", true)}</p>
              <p>RFC receptor {Input("ctl00_MainContent_TxtRfcReceptor", V("ctl00_MainContent_TxtRfcReceptor"))}
              RFC a cuenta de terceros {Input("ctl00_MainContent_TxtRfcTercero", V("ctl00_MainContent_TxtRfcTercero"))}</p>
              """
            : $"""
              <p>Año {Select("DdlAnio", Enumerable.Range(2014, today.Year - 2013).Select(y => (y.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture))), V("DdlAnio", today.Year.ToString(CultureInfo.InvariantCulture)))}
              Mes {Select(received + "DdlMes", Numbers(1, 12), V(received + "DdlMes", today.Month.ToString(CultureInfo.InvariantCulture)))}
              Día {Select(received + "DdlDia", new[] { ("0", "Todos") }.Concat(Numbers(1, 31)), V(received + "DdlDia", "0"))}</p>
              <p>Hora inicial {Clock(received + "Ddl", "", false)} Hora final {Clock(received + "Ddl", "Fin", true)}</p>
              <p>RFC emisor {Input("ctl00_MainContent_TxtRfcReceptor", V("ctl00_MainContent_TxtRfcReceptor"))}</p>
              """;

        var panel = "";
        if (form is not null)
        {
            var rows = data.Invoices.Where(r => (issued ? r.EmisorRfc : r.ReceptorRfc).Equals(session.Rfc, StringComparison.OrdinalIgnoreCase));
            if (byUuid) rows = rows.Where(r => r.Uuid.Equals(V("ctl00_MainContent_TxtUUID"), StringComparison.OrdinalIgnoreCase));
            else
            {
                if (issued)
                {
                    var from = Date(V(issuedFrom + "Calendario_text")) + Time(issuedFrom + "Ddl", "");
                    var to = Date(V(issuedTo + "Calendario_text")) + Time(issuedTo + "Ddl", "");
                    var counterparty = V("ctl00_MainContent_TxtRfcReceptor");
                    // The store's CFDI carry no third-party (ACuentaTerceros) data, so a third-party RFC matches none.
                    var thirdParty = V("ctl00_MainContent_TxtRfcTercero");
                    rows = rows.Where(r => r.Fecha >= from && r.Fecha <= to && thirdParty.Length == 0
                        && (counterparty.Length == 0 || r.ReceptorRfc.Equals(counterparty, StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    int year = Int(V("DdlAnio"), 0), month = Int(V(received + "DdlMes"), 0), day = Int(V(received + "DdlDia"), 0);
                    TimeSpan from = Time(received + "Ddl", ""), to = Time(received + "Ddl", "Fin");
                    var counterparty = V("ctl00_MainContent_TxtRfcReceptor");
                    rows = rows.Where(r => r.Fecha.Year == year && r.Fecha.Month == month && (day == 0 || r.Fecha.Day == day)
                        && r.Fecha.TimeOfDay >= from && r.Fecha.TimeOfDay <= to
                        && (counterparty.Length == 0 || r.EmisorRfc.Equals(counterparty, StringComparison.OrdinalIgnoreCase)));
                }
                var status = V("ctl00_MainContent_DdlEstadoComprobante", "-1");
                if (status != "-1") rows = rows.Where(r => r.Cancelado == (status == "0"));
                if (long.TryParse(V("ddlComplementos"), out var complement) && complement > 0) rows = rows.Where(r => (Flags(r) & complement) != 0);
            }
            panel = Table(rows.OrderBy(r => r.Fecha).ToList(), issued);
        }

        var check = (bool on) => on ? " checked" : "";
        return Html(issued ? "Consultar facturas emitidas" : "Consultar facturas recibidas", $$"""
            <form id="aspnetForm" method="post">
            <p><label><input type="radio" id="ctl00_MainContent_RdoFolioFiscal" name="modo" value="uuid"{{check(byUuid)}}> Folio fiscal</label>
            {{Input("ctl00_MainContent_TxtUUID", V("ctl00_MainContent_TxtUUID"))}}</p>
            <p><label><input type="radio" id="ctl00_MainContent_RdoFechas" name="modo" value="fechas"{{check(!byUuid)}}> Fecha de emisión</label></p>
            {{filters}}
            <p>Estado del comprobante {{Select("ctl00_MainContent_DdlEstadoComprobante", [("-1", "Todos"), ("1", "Vigente"), ("0", "Cancelado")], V("ctl00_MainContent_DdlEstadoComprobante", "-1"))}}
            Complemento {{Complements(Named, 54, V("ddlComplementos", "-1"))}}</p>
            <p><input type="submit" id="ctl00_MainContent_BtnBusqueda" name="ctl00_MainContent_BtnBusqueda" value="Buscar CFDI"></p>
            </form>
            <div id="ctl00_MainContent_UpdatePanel">{{panel}}</div>
            <script>
            // The search is an asynchronous postback, as with ASP.NET AJAX: only the results panel is replaced.
            var prm = { busy: false, get_isInAsyncPostBack: function () { return prm.busy; } };
            var Sys = { WebForms: { PageRequestManager: { getInstance: function () { return prm; } } } };
            function AccionCfdi(url) { location.href = url; }
            document.getElementById('ctl00_MainContent_BtnBusqueda').addEventListener('click', function (e) {
              e.preventDefault();
              prm.busy = true;
              fetch(location.pathname, { method: 'POST', body: new FormData(document.getElementById('aspnetForm')) })
                .then(function (r) {
                  if (r.redirected) { location.href = r.url; return; }
                  return r.text().then(function (t) {
                    var id = 'ctl00_MainContent_UpdatePanel';
                    document.getElementById(id).innerHTML = new DOMParser().parseFromString(t, 'text/html').getElementById(id).innerHTML;
                  });
                })
                .finally(function () { prm.busy = false; });
            });
            </script>
            """, session.Rfc);
    }

    /// <summary>Complement bits of a stored CFDI: the stamp always, payments or payroll when present, else "Estándar".</summary>
    private static long Flags(CfdiRecord r) =>
        1L << 41 | (r.Pagos.Count > 0 ? 1L << 39 : 0) | (r.Nomina is not null ? 1L << 37 : 0) | (r.Pagos.Count == 0 && r.Nomina is null ? 1L << 3 : 0);

    private static string Table(List<CfdiRecord> rows, bool issued)
    {
        if (rows.Count == 0)
            return "<div id=\"ctl00_MainContent_PnlNoResultados\">No existen registros que cumplan con los criterios de búsqueda ingresados.</div>";
        var notice = rows.Count > 500 ? "<p>Su consulta solo muestra los primeros 500 registros.</p>" : "";
        var header = string.Concat(new[] { "Acciones", "Folio Fiscal", "RFC Emisor", "Nombre o Razón Social del Emisor", "RFC Receptor",
            "Nombre o Razón Social del Receptor", "Fecha de Emisión", "Fecha de Certificación", "PAC que Certificó", "Total", "Efecto del Comprobante",
            "Estatus de cancelación", "Estado del Comprobante", "Estatus de Proceso de Cancelación", "Fecha de Proceso de Cancelación", "RFC de Proceso de Cancelación" }
            .Select(x => $"<th>{E(x)}</th>"));
        var body = string.Concat(rows.Take(500).Select((r, i) =>
        {
            // The SAT gives no XML of a received CFDI once it is cancelled.
            var download = !issued && r.Cancelado ? "" :
                $"<span id=\"ctl00_MainContent_tblResult_BtnDescarga_{i}\" title=\"Descargar\" style=\"cursor:pointer\" onclick=\"AccionCfdi('RecuperaCfdi.aspx?Datos={r.Uuid}','Recuperacion');\">XML</span>";
            var cells = new[] { r.Uuid, r.EmisorRfc, r.EmisorNombre, r.ReceptorRfc, r.ReceptorNombre, r.Fecha.ToString("s"), r.FechaTimbrado.ToString("s"),
                r.RfcPac, Money(r.Total), Efectos.GetValueOrDefault(r.TipoDeComprobante, r.TipoDeComprobante), r.EstatusCancelacion, r.Estatus,
                r.EstatusProcesoCancelacion, r.FechaCancelacion?.ToString("s") ?? "", r.Cancelado ? r.EmisorRfc : "" };
            return $"<tr><td>{download}</td>" + string.Concat(cells.Select(x => $"<td>{E(x)}</td>")) + "</tr>";
        }));
        return $"{notice}<table id=\"ctl00_MainContent_tblResult\"><tr>{header}</tr>{body}</table>";
    }
}
