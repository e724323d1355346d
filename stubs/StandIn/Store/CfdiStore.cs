// Stand-in for the vendor's HTTPS API (see Program.cs): CFDI store (the vendor's CFDI database).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using ObleNo.Contracts;

namespace StandIn.Store;

public sealed class Contribuyente { public string Rfc { get; set; } = ""; public string Nombre { get; set; } = ""; public string RegimenFiscal { get; set; } = ""; }
public sealed class Cancelacion { public string UUID { get; set; } = ""; public DateTime FechaCancelacion { get; set; } public string EstatusCancelacion { get; set; } = ""; public string EstatusProcesoCancelacion { get; set; } = ""; }
public sealed class Efos { public string Rfc { get; set; } = ""; public string Nombre { get; set; } = ""; public string Situacion { get; set; } = ""; public string FechaPublicacion { get; set; } = ""; }

/// <summary>SAT metadata of a CFDI (status list): known to the SAT, its XML may not be stored yet.</summary>
public sealed class Metadato
{
    public string UUID { get; set; } = ""; public string RfcEmisor { get; set; } = ""; public string NombreEmisor { get; set; } = "";
    public string RfcReceptor { get; set; } = ""; public string NombreReceptor { get; set; } = ""; public string RfcPac { get; set; } = "";
    public DateTime FechaEmision { get; set; } public DateTime FechaCertificacionSat { get; set; } public decimal Monto { get; set; }
    public string EfectoComprobante { get; set; } = ""; public string Estatus { get; set; } = ""; public DateTime? FechaCancelacion { get; set; }
}

public sealed class Notificacion
{
    public long ID { get; set; } public string RfcContribuyente { get; set; } = ""; public string Titulo { get; set; } = ""; public string Mensaje { get; set; } = "";
    public string Fecha { get; set; } = ""; public string Estatus { get; set; } = ""; public string Tipo { get; set; } = "NOTIFICACION";
    public string Severidad { get; set; } = "INFO"; public string Modulo { get; set; } = "ObleNo"; public string Ruta { get; set; } = "";
    public string ContextoJson { get; set; } = "{}"; public string ClaveDeduplicacion { get; set; } = ""; public int Ocurrencias { get; set; } = 1;
    public bool IsFiscalAlert { get; set; } public DateTime FechaPrimera { get; set; } public DateTime FechaUltima { get; set; }
}

/// <summary>An uploaded XML waiting to be read, with the taxpayer, direction and portal it was sent for.</summary>
public sealed record Upload(byte[] Xml, string Rfc, string Direction, string Portal);

/// <summary>A retention CFDI (Retenciones 2.0) read from an upload.</summary>
public sealed record StoredRetention(string Uuid, string EmisorRfc, string ReceptorRfc, DateTime Fecha, byte[] Xml)
{
    public string Direction(string rfc) => EmisorRfc.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Emitidos"
        : ReceptorRfc.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Recibidos" : "";
}

/// <summary>What the XML does not carry: taxpayers, cancellations, the EFOS list, SAT metadata, notifications.</summary>
public sealed class Estado
{
    public List<Contribuyente> Contribuyentes { get; set; } = [];
    public List<Cancelacion> Cancelados { get; set; } = [];
    public List<Efos> Efos { get; set; } = [];
    public List<Metadato> Metadatos { get; set; } = [];
    public List<Notificacion> Notificaciones { get; set; } = [];
}

/// <summary>
/// The stand-in's CFDI store: every *.xml of the data folder read into records, plus data/estado.json.
/// Uploaded XML joins it through Add. Readers take a snapshot, so writes may happen at any time.
/// </summary>
public sealed class CfdiStore
{
    private readonly object gate = new();
    private readonly Dictionary<string, CfdiRecord> records = new(StringComparer.OrdinalIgnoreCase);

    public CfdiStore(string dataFolder)
    {
        DataFolder = dataFolder;
        var estado = Path.Combine(dataFolder, "estado.json");
        if (File.Exists(estado))
            Estado = JsonSerializer.Deserialize<Estado>(File.ReadAllBytes(estado), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
        for (var i = 0; i < Estado.Notificaciones.Count; i++) Estado.Notificaciones[i].ID = i + 1;
        foreach (var file in Directory.EnumerateFiles(dataFolder, "*.xml").Order()) Add(File.ReadAllBytes(file));
    }

    public string DataFolder { get; }
    public Estado Estado { get; } = new();
    /// <summary>Generated DIOT per "RFC|year|period" (DIOT/DIOTc and DIOTu write it, DIOT/DIOTr reads it).</summary>
    public ConcurrentDictionary<string, List<DiotRow>> Diot { get; } = new();
    /// <summary>XML received through Upload/uploadXmlCloud, by UUID, until CfdiXml/LeerArchivosCloud reads them.</summary>
    public ConcurrentDictionary<string, Upload> Uploads { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Retention CFDI read from uploads, by UUID (the records are invoices only).</summary>
    public ConcurrentDictionary<string, StoredRetention> Retentions { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>"MAC|RFC|UUID" of each XML a desktop took through DownloadXml/DownloadXml or DownloadXmlRP.</summary>
    public ConcurrentDictionary<string, DateTime> Downloaded { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Support requests received through Mail/soporte.</summary>
    public ConcurrentQueue<ObleNo.Contracts.Support.SupportMailRequest> SupportMails { get; } = new();
    /// <summary>WS SAT bulk-download requests (WsSAT/SolicitudesC, R and V); lock the list to use it.</summary>
    public List<Api.WsSatSolicitud> WsSat { get; } = [];
    /// <summary>Imported Gardabex sales and ledger rows per taxpayer RFC.</summary>
    public ConcurrentDictionary<string, Api.GardabexImport> Gardabex { get; } = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<CfdiRecord> All { get { lock (gate) return records.Values.OrderBy(x => x.Fecha).ThenBy(x => x.Uuid).ToArray(); } }

    public CfdiRecord? Find(string uuid) { lock (gate) return records.GetValueOrDefault(uuid.Trim()); }

    /// <summary>Records the taxpayer issued or received, with their direction.</summary>
    public IEnumerable<(CfdiRecord R, string Dir)> Of(string rfc) =>
        All.Select(x => (R: x, Dir: x.Direction(rfc))).Where(x => x.Dir != "");

    public Efos? EfosOf(string rfc) => Estado.Efos.FirstOrDefault(x => x.Rfc.Equals(rfc, StringComparison.OrdinalIgnoreCase));

    /// <summary>Parses one CFDI 4.0 XML and stores it (a stored UUID is replaced). Returns the record.</summary>
    public CfdiRecord Add(byte[] xml)
    {
        var record = Parse(xml);
        var cancel = Estado.Cancelados.FirstOrDefault(x => x.UUID.Equals(record.Uuid, StringComparison.OrdinalIgnoreCase));
        if (cancel is not null)
        {
            record.Estatus = "Cancelado"; record.FechaCancelacion = cancel.FechaCancelacion;
            record.EstatusCancelacion = cancel.EstatusCancelacion; record.EstatusProcesoCancelacion = cancel.EstatusProcesoCancelacion;
        }
        lock (gate)
        {
            record.Id = records.TryGetValue(record.Uuid, out var old) ? old.Id : records.Count + 1;
            records[record.Uuid] = record;
        }
        return record;
    }

    public static CfdiRecord Parse(byte[] xml)
    {
        XDocument doc;
        using (var stream = new MemoryStream(xml)) doc = XDocument.Load(stream);
        var c = doc.Root ?? throw new FormatException("XML vacío.");
        if (c.Name.LocalName != "Comprobante") throw new FormatException("El XML no es un CFDI.");
        var r = new CfdiRecord
        {
            Xml = xml, Version = S(c, "Version"), Serie = S(c, "Serie"), Folio = S(c, "Folio"), Fecha = T(c, "Fecha"),
            FormaPago = S(c, "FormaPago"), MetodoPago = S(c, "MetodoPago"), TipoDeComprobante = S(c, "TipoDeComprobante"),
            Moneda = S(c, "Moneda"), TipoCambio = c.Attribute("TipoCambio") is null ? 1 : N(c, "TipoCambio"), Exportacion = S(c, "Exportacion"),
            LugarExpedicion = S(c, "LugarExpedicion"), Confirmacion = S(c, "Confirmacion"), CondicionesDePago = S(c, "CondicionesDePago"),
            SubTotal = N(c, "SubTotal"), Descuento = N(c, "Descuento"), Total = N(c, "Total"),
        };
        if (Child(c, "InformacionGlobal") is { } g)
        { r.InformacionGlobalPeriodicidad = S(g, "Periodicidad"); r.InformacionGlobalMeses = S(g, "Meses"); r.InformacionGlobalAño = (int)N(g, "Año"); }
        if (Child(c, "Emisor") is { } e)
        { r.EmisorRfc = S(e, "Rfc").ToUpperInvariant(); r.EmisorNombre = S(e, "Nombre"); r.EmisorRegimen = S(e, "RegimenFiscal"); r.EmisorFacAtrAdquirente = S(e, "FacAtrAdquirente"); }
        if (Child(c, "Receptor") is { } re)
        {
            r.ReceptorRfc = S(re, "Rfc").ToUpperInvariant(); r.ReceptorNombre = S(re, "Nombre"); r.ReceptorDomicilio = S(re, "DomicilioFiscalReceptor");
            r.ReceptorRegimen = S(re, "RegimenFiscalReceptor"); r.UsoCfdi = S(re, "UsoCFDI");
            r.ReceptorResidenciaFiscal = S(re, "ResidenciaFiscal"); r.ReceptorNumRegIdTrib = S(re, "NumRegIdTrib");
        }
        foreach (var rel in Children(c, "CfdiRelacionados"))
            foreach (var u in Children(rel, "CfdiRelacionado")) r.Relacionados.Add((S(rel, "TipoRelacion"), S(u, "UUID").ToUpperInvariant()));
        foreach (var k in Children(Child(c, "Conceptos"), "Concepto"))
        {
            var concept = new Concepto
            {
                ClaveProdServ = S(k, "ClaveProdServ"), NoIdentificacion = S(k, "NoIdentificacion"), Cantidad = N(k, "Cantidad"),
                ClaveUnidad = S(k, "ClaveUnidad"), Unidad = S(k, "Unidad"), Descripcion = S(k, "Descripcion"), ValorUnitario = N(k, "ValorUnitario"),
                Importe = N(k, "Importe"), Descuento = N(k, "Descuento"), ObjetoImp = S(k, "ObjetoImp"),
            };
            var taxes = Child(k, "Impuestos");
            concept.Traslados.AddRange(Children(Child(taxes, "Traslados"), "Traslado").Select(x => Tax(x, "")));
            concept.Retenciones.AddRange(Children(Child(taxes, "Retenciones"), "Retencion").Select(x => Tax(x, "")));
            r.Conceptos.Add(concept);
        }
        var complement = Child(c, "Complemento");
        if (Child(complement, "TimbreFiscalDigital") is { } tfd)
        { r.Uuid = S(tfd, "UUID").ToUpperInvariant(); r.FechaTimbrado = T(tfd, "FechaTimbrado"); r.RfcPac = S(tfd, "RfcProvCertif"); }
        if (r.Uuid.Length == 0) throw new FormatException("El CFDI no tiene Timbre Fiscal Digital.");
        foreach (var p in Children(Child(complement, "Pagos"), "Pago"))
        {
            var pago = new Pago { FechaPago = T(p, "FechaPago"), FormaDePagoP = S(p, "FormaDePagoP"), MonedaP = S(p, "MonedaP"), TipoCambioP = p.Attribute("TipoCambioP") is null ? 1 : N(p, "TipoCambioP"), Monto = N(p, "Monto") };
            foreach (var d in Children(p, "DoctoRelacionado"))
            {
                var taxes = Child(d, "ImpuestosDR");
                pago.Doctos.Add(new Docto
                {
                    IdDocumento = S(d, "IdDocumento").ToUpperInvariant(), Serie = S(d, "Serie"), Folio = S(d, "Folio"), MonedaDR = S(d, "MonedaDR"),
                    EquivalenciaDR = d.Attribute("EquivalenciaDR") is null ? 1 : N(d, "EquivalenciaDR"), NumParcialidad = (int)N(d, "NumParcialidad"),
                    ImpSaldoAnt = N(d, "ImpSaldoAnt"), ImpPagado = N(d, "ImpPagado"), ImpSaldoInsoluto = N(d, "ImpSaldoInsoluto"), ObjetoImpDR = S(d, "ObjetoImpDR"),
                    Traslados = Children(Child(taxes, "TrasladosDR"), "TrasladoDR").Select(x => Tax(x, "DR")).ToList(),
                    Retenciones = Children(Child(taxes, "RetencionesDR"), "RetencionDR").Select(x => Tax(x, "DR")).ToList(),
                });
            }
            r.Pagos.Add(pago);
        }
        if (Child(complement, "Nomina") is { } n)
        {
            var em = Child(n, "Emisor"); var rc = Child(n, "Receptor");
            var nomina = new Nomina
            {
                Version = S(n, "Version"), TipoNomina = S(n, "TipoNomina"), FechaPago = T(n, "FechaPago"), FechaInicialPago = T(n, "FechaInicialPago"),
                FechaFinalPago = T(n, "FechaFinalPago"), NumDiasPagados = (int)N(n, "NumDiasPagados"), TotalPercepciones = N(n, "TotalPercepciones"),
                TotalDeducciones = N(n, "TotalDeducciones"), TotalOtrosPagos = N(n, "TotalOtrosPagos"),
                RegistroPatronal = S(em, "RegistroPatronal"), RfcPatronOrigen = S(em, "RfcPatronOrigen"),
                Curp = S(rc, "Curp"), NumSeguridadSocial = S(rc, "NumSeguridadSocial"), FechaInicioRelLaboral = T(rc, "FechaInicioRelLaboral"),
                Antiguedad = S(rc, "Antigüedad"), TipoContrato = S(rc, "TipoContrato"), Sindicalizado = S(rc, "Sindicalizado"), TipoJornada = S(rc, "TipoJornada"),
                TipoRegimen = S(rc, "TipoRegimen"), NumEmpleado = S(rc, "NumEmpleado"), Departamento = S(rc, "Departamento"), Puesto = S(rc, "Puesto"),
                RiesgoPuesto = S(rc, "RiesgoPuesto"), PeriodicidadPago = S(rc, "PeriodicidadPago"), Banco = S(rc, "Banco"), CuentaBancaria = S(rc, "CuentaBancaria"),
                SalarioBaseCotApor = N(rc, "SalarioBaseCotApor"), SalarioDiarioIntegrado = N(rc, "SalarioDiarioIntegrado"),
            };
            foreach (var x in Children(Child(n, "Percepciones"), "Percepcion"))
                nomina.Lineas.Add(new("Percepcion", S(x, "TipoPercepcion"), S(x, "Clave"), S(x, "Concepto"), N(x, "ImporteGravado"), N(x, "ImporteExento")));
            foreach (var x in Children(Child(n, "Deducciones"), "Deduccion"))
                nomina.Lineas.Add(new("Deduccion", S(x, "TipoDeduccion"), S(x, "Clave"), S(x, "Concepto"), N(x, "Importe"), 0));
            foreach (var x in Children(Child(n, "OtrosPagos"), "OtroPago"))
            {
                nomina.Lineas.Add(new("OtroPago", S(x, "TipoOtroPago"), S(x, "Clave"), S(x, "Concepto"), N(x, "Importe"), 0));
                nomina.SubsidioCausado += N(Child(x, "SubsidioAlEmpleo"), "SubsidioCausado");
            }
            r.Nomina = nomina;
        }
        return r;
    }

    private static TaxLine Tax(XElement x, string suffix) =>
        new(S(x, "Impuesto" + suffix), S(x, "TipoFactor" + suffix), N(x, "TasaOCuota" + suffix), N(x, "Base" + suffix), N(x, "Importe" + suffix));
    private static XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    private static IEnumerable<XElement> Children(XElement? parent, string name) => parent?.Elements().Where(x => x.Name.LocalName == name) ?? [];
    private static string S(XElement? x, string name) => x?.Attribute(name)?.Value.Trim() ?? "";
    private static decimal N(XElement? x, string name) => decimal.TryParse(S(x, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    private static DateTime T(XElement? x, string name) => DateTime.TryParse(S(x, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : default;
}
