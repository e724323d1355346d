// Stand-in for the vendor's HTTPS API (see Program.cs): XML upload and reading, SAT metadata,
// single-file download (XML, or a plain PDF standing in for the printed form) and DIOT generation/editing.
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using ObleNo.Contracts;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// Routes that change the CFDI store or hand out its files: uploaded XML wait until
/// CfdiXml/LeerArchivosCloud reads them into records, SAT metadata sets statuses (or lists the
/// CFDI still to download), DownloadFile returns a stored XML (or a plain PDF of it), and the DIOT is generated from the
/// received CFDI and kept with the user's edits.
/// </summary>
public static class Writes
{
    /// <summary>
    /// Stands in for the printed representation: a plain one-page PDF naming the CFDI's UUID, issuer,
    /// receiver, date and total (Helvetica, WinAnsi text, one content stream). Latin-1 gives one byte a
    /// character, so lengths and offsets are counted in characters.
    /// </summary>
    public static byte[] Pdf(CfdiRecord r)
    {
        string[] lines =
        [
            $"CFDI {r.Uuid}", $"Emisor: {r.EmisorRfc} {r.EmisorNombre}", $"Receptor: {r.ReceptorRfc} {r.ReceptorNombre}",
            $"Fecha: {Rows.Date(r.Fecha)}", $"Total: {r.Total.ToString("N2", CultureInfo.InvariantCulture)} {r.Moneda}",
        ];
        var text = "BT /F1 12 Tf 72 720 Td 18 TL " + string.Concat(lines.Select(x => "(" + x.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T* ")) + "ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("Upload/uploadXmlCloud", async (HttpRequest http, string? UUID, string? rfcContribuyente, string? tipoConsulta, string? portal, CfdiStore s) =>
        {
            var file = (await http.ReadFormAsync()).Files["file"];
            if (file is null || file.Length == 0) return Results.BadRequest("Falta el archivo XML.");
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory);
            var uuid = (UUID ?? "").Trim().ToUpperInvariant();
            if (uuid.Length == 0) return Results.BadRequest("Falta el UUID.");
            if (s.Find(uuid) is not null || s.Retentions.ContainsKey(uuid)) return Results.Conflict($"El XML {uuid} ya está almacenado.");
            s.Uploads[uuid] = new Upload(memory.ToArray(), (rfcContribuyente ?? "").Trim().ToUpperInvariant(), tipoConsulta ?? "", portal ?? "");
            return Results.Ok();
        });
        api.MapPost("CfdiXml/LeerArchivosCloud", (ProcessRequest q, CfdiStore s) => Read(s, q));
        api.MapPost("MetadataSAT/MetadataSATC", (MetadataUpload q, CfdiStore s) => Metadata(s, q));
        api.MapPost("DownloadXml/DownloadFile", (DocumentRequest q, CfdiStore s) =>
        {
            var rfc = q.RfcContribuyente ?? "";
            var cfdi = q.Portal != "Retenciones" && s.Find(q.NombreArchivo ?? "") is { } r && r.Direction(rfc) != "" ? r : null;
            if (q.ExtArchivo == ".pdf")
                return cfdi is not null
                    ? new DocumentReply { Exito = 1, ZipXml = Pdf(cfdi) }
                    : new DocumentReply { Exito = 0, Mensaje = $"El CFDI {q.NombreArchivo} no está almacenado para {q.RfcContribuyente}." };
            var xml = q.Portal == "Retenciones"
                ? s.Retentions.GetValueOrDefault(q.NombreArchivo ?? "") is { } retention && retention.Direction(rfc) != "" ? retention.Xml : null
                : cfdi?.Xml;
            return xml is not null
                ? new DocumentReply { Exito = 1, ZipXml = xml }
                : new DocumentReply { Exito = 0, Mensaje = $"El XML {q.NombreArchivo} no está almacenado para {q.RfcContribuyente}." };
        });
        api.MapPost("DIOT/DIOTc", (DiotGenerateRequest q, CfdiStore s) =>
        {
            var scope = new Req { RfcContribuyente = q.RfcContribuyente, Ejercicio = q.Ejercicio, Periodo = q.Periodo };
            var key = Taxes.DiotKey(scope);
            // Regenerar 0 hands back the DIOT already generated (with its edits); 1 builds it again.
            if (q.Regenerar == 1 || !s.Diot.TryGetValue(key, out var rows)) s.Diot[key] = rows = Taxes.DiotRows(s, scope);
            return Reply.Ok(rows);
        });
        api.MapPost("DIOT/DIOTu", (DiotUpdateRequest q, CfdiStore s) =>
        {
            if (q.Lst is not { Count: > 0 }) return Reply.Fail<object>("No se recibieron renglones DIOT.");
            var scope = new Req { RfcContribuyente = q.RfcContribuyente, Ejercicio = q.Ejercicio, Periodo = q.Periodo };
            s.Diot[Taxes.DiotKey(scope)] = q.Lst;
            return new ApiReply<object> { Exito = 1, Mensaje = $"DIOT {q.Periodo:00}/{q.Ejercicio} guardada con {q.Lst.Count} renglones." };
        });
    }

    /// <summary>Turns the uploaded XML of the taxpayer, direction and portal into records.</summary>
    private static ApiReply<object> Read(CfdiStore s, ProcessRequest q)
    {
        var rfc = (q.RfcContribuyente ?? "").Trim().ToUpperInvariant();
        var waiting = s.Uploads.Where(x => x.Value.Rfc == rfc && x.Value.Direction == q.TipoConsulta && x.Value.Portal == q.Portal).ToArray();
        var errors = new List<string>();
        foreach (var (uuid, upload) in waiting)
        {
            s.Uploads.TryRemove(uuid, out _);
            try
            {
                if (q.Portal == "Retenciones")
                {
                    var retention = Retention(upload.Xml);
                    if (retention.Uuid != uuid || retention.Direction(rfc) != q.TipoConsulta) errors.Add($"{uuid}: no corresponde a {rfc} · {q.TipoConsulta}.");
                    else s.Retentions[uuid] = retention;
                    continue;
                }
                var record = CfdiStore.Parse(upload.Xml);
                if (record.Uuid != uuid || record.Direction(rfc) != q.TipoConsulta) errors.Add($"{uuid}: no corresponde a {rfc} · {q.TipoConsulta}.");
                else s.Add(upload.Xml);
            }
            catch (Exception e) when (e is FormatException or System.Xml.XmlException) { errors.Add($"{uuid}: {e.Message}"); }
        }
        var message = $"{waiting.Length - errors.Count} XML de {q.Portal} · {q.TipoConsulta} leídos.";
        return errors.Count == 0 ? new() { Exito = 1, Mensaje = message } : Reply.Fail<object>(message + " No se leyeron: " + string.Join(" ", errors));
    }

    /// <summary>Reads a retention CFDI (Retenciones 2.0): UUID, issuer, receiver (national RFC or foreign tax id) and date.</summary>
    private static StoredRetention Retention(byte[] xml)
    {
        var root = XDocument.Load(new MemoryStream(xml)).Root!;
        if (root.Name.LocalName != "Retenciones") throw new FormatException("El XML no es un CFDI de retenciones.");
        XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        string S(XElement? x, string name) => x?.Attribute(name)?.Value.Trim().ToUpperInvariant() ?? "";
        var receptor = Child(Child(root, "Receptor"), "Nacional") ?? Child(Child(root, "Receptor"), "Extranjero");
        var uuid = S(Child(Child(root, "Complemento"), "TimbreFiscalDigital"), "UUID");
        if (uuid.Length == 0) throw new FormatException("El CFDI de retenciones no tiene Timbre Fiscal Digital.");
        DateTime.TryParse(S(root, "FechaExp"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
        return new(uuid, S(Child(root, "Emisor"), "RfcE"), S(receptor, "RfcR") is { Length: > 0 } rfc ? rfc : S(receptor, "NumRegIdTribR"), date, xml);
    }

    /// <summary>
    /// Stored CFDI take status and cancellation from their metadata row; the others join the SAT
    /// metadata, where the status viewer lists them as pending downloads.
    /// </summary>
    private static ApiReply<object> Metadata(CfdiStore s, MetadataUpload q)
    {
        var rfc = (q.RfcContribuyente ?? "").Trim().ToUpperInvariant();
        var rows = (q.lstC ?? []).Where(x => x.RfcEmisor.Equals(rfc, StringComparison.OrdinalIgnoreCase) || x.RfcReceptor.Equals(rfc, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count == 0) return Reply.Fail<object>($"La metadata no contiene CFDI de {rfc}.");
        var updated = 0;
        lock (s.Estado.Metadatos)
            foreach (var row in rows)
            {
                var status = row.Estatus == 0 ? "Cancelado" : "Vigente";
                DateTime? cancelled = row.Estatus == 0 && row.FechaCancelacion.Year > 1900 ? row.FechaCancelacion : null;
                if (s.Find(row.UUID) is { } record)
                {
                    record.Estatus = status; record.FechaCancelacion = cancelled;
                    updated++;
                    continue;
                }
                s.Estado.Metadatos.RemoveAll(x => x.UUID.Equals(row.UUID, StringComparison.OrdinalIgnoreCase));
                s.Estado.Metadatos.Add(new Metadato
                {
                    UUID = row.UUID.Trim().ToUpperInvariant(), RfcEmisor = row.RfcEmisor, NombreEmisor = row.NombreEmisor, RfcReceptor = row.RfcReceptor,
                    NombreReceptor = row.NombreReceptor, RfcPac = row.RfcPac, FechaEmision = row.FechaEmision, FechaCertificacionSat = row.FechaCertificacionSat,
                    Monto = row.Monto, EfectoComprobante = row.EfectoComprobante, Estatus = status, FechaCancelacion = cancelled,
                });
            }
        return new() { Exito = 1, Mensaje = $"Metadata {q.Tipo} leída: {rows.Count} CFDI, {updated} con estatus actualizado y {rows.Count - updated} pendientes de descarga." };
    }
}

public sealed record ProcessRequest(string? Mac, string? RfcContribuyente, string? TipoConsulta, string? Portal);

public sealed record MetadataUpload(string? Mac, string? RfcContribuyente, string? Tipo, List<MetadataRow>? lstC);

public sealed class MetadataRow
{
    public string UUID { get; set; } = "";
    public string RfcEmisor { get; set; } = "";
    public string NombreEmisor { get; set; } = "";
    public string RfcReceptor { get; set; } = "";
    public string NombreReceptor { get; set; } = "";
    public string RfcPac { get; set; } = "";
    public DateTime FechaEmision { get; set; }
    public DateTime FechaCertificacionSat { get; set; }
    public decimal Monto { get; set; }
    public string EfectoComprobante { get; set; } = "";
    /// <summary>1 vigente, 0 cancelado, as in the SAT metadata file.</summary>
    public int Estatus { get; set; }
    public DateTime FechaCancelacion { get; set; }
}
