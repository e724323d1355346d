// What the SAT portals' stand-in shows: every CFDI of the stand-in's store, plus the XML of
// data/portal/ that only the SAT holds (CFDI 4.0 invoices and retention CFDI 2.0).
using System.Globalization;
using System.Xml.Linq;
using StandIn.Store;

namespace StandIn.Sat;

/// <summary>A retention CFDI (Retenciones 2.0) as the retentions portal lists it.</summary>
public sealed record Retencion(string Uuid, string EmisorRfc, string EmisorNombre, string ReceptorRfc, string ReceptorNombre,
    DateTime Fecha, DateTime FechaTimbrado, string RfcPac, decimal Total, bool Complemento, bool Cancelado, byte[] Xml);

public sealed class PortalData(CfdiStore store)
{
    /// <summary>
    /// The store's CFDI and the portal-only ones the store has not received yet. data/portal/ is read
    /// on every search, so XML the SAT receives while the stand-in runs shows up.
    /// </summary>
    public IEnumerable<CfdiRecord> Invoices =>
        store.All.Concat(Files("Comprobante").Select(x => Cancel(CfdiStore.Parse(x.Xml))).Where(x => store.Find(x.Uuid) is null));

    public IEnumerable<Retencion> Retentions => Files("Retenciones").Select(x => Retention(x.Root, x.Xml));

    private IEnumerable<(XElement Root, byte[] Xml)> Files(string rootName)
    {
        var folder = Path.Combine(store.DataFolder, "portal");
        if (!Directory.Exists(folder)) yield break;
        foreach (var file in Directory.EnumerateFiles(folder, "*.xml").Order())
        {
            var xml = File.ReadAllBytes(file);
            var root = XDocument.Load(new MemoryStream(xml)).Root!;
            if (root.Name.LocalName == rootName) yield return (root, xml);
        }
    }

    private CfdiRecord Cancel(CfdiRecord record)
    {
        if (store.Estado.Cancelados.FirstOrDefault(x => x.UUID.Equals(record.Uuid, StringComparison.OrdinalIgnoreCase)) is { } c)
        {
            record.Estatus = "Cancelado"; record.FechaCancelacion = c.FechaCancelacion;
            record.EstatusCancelacion = c.EstatusCancelacion; record.EstatusProcesoCancelacion = c.EstatusProcesoCancelacion;
        }
        return record;
    }

    private Retencion Retention(XElement root, byte[] xml)
    {
        XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        string S(XElement? x, string name) => x?.Attribute(name)?.Value.Trim() ?? "";
        DateTime T(XElement? x, string name) => DateTime.TryParse(S(x, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : default;
        var emisor = Child(root, "Emisor");
        var receptor = Child(Child(root, "Receptor"), "Nacional") ?? Child(Child(root, "Receptor"), "Extranjero");
        var complement = Child(root, "Complemento");
        var tfd = Child(complement, "TimbreFiscalDigital");
        var uuid = S(tfd, "UUID").ToUpperInvariant();
        return new(uuid, S(emisor, "RfcE").ToUpperInvariant(), S(emisor, "NomDenRazSocE"),
            (S(receptor, "RfcR") is { Length: > 0 } rfc ? rfc : S(receptor, "NumRegIdTribR")).ToUpperInvariant(), S(receptor, "NomDenRazSocR"),
            T(root, "FechaExp"), T(tfd, "FechaTimbrado"), S(tfd, "RfcProvCertif"),
            decimal.TryParse(S(Child(root, "Totales"), "MontoTotOperacion"), NumberStyles.Number, CultureInfo.InvariantCulture, out var total) ? total : 0m,
            complement?.Elements().Any(x => x.Name.LocalName != "TimbreFiscalDigital") == true,
            store.Estado.Cancelados.Any(x => x.UUID.Equals(uuid, StringComparison.OrdinalIgnoreCase)), xml);
    }
}
