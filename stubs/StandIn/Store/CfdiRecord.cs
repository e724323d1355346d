// Stand-in for the vendor's HTTPS API (see Program.cs): CFDI record model.
namespace StandIn.Store;

/// <summary>One tax line (transferred or withheld): tax 001 ISR, 002 IVA, 003 IEPS.</summary>
public sealed record TaxLine(string Impuesto, string TipoFactor, decimal TasaOCuota, decimal Base, decimal Importe);

public sealed class Concepto
{
    public string ClaveProdServ = "", NoIdentificacion = "", ClaveUnidad = "", Unidad = "", Descripcion = "", ObjetoImp = "";
    public decimal Cantidad, ValorUnitario, Importe, Descuento;
    public List<TaxLine> Traslados = [], Retenciones = [];
}

public sealed class Docto
{
    public string IdDocumento = "", Serie = "", Folio = "", MonedaDR = "", ObjetoImpDR = "";
    public decimal EquivalenciaDR = 1, ImpSaldoAnt, ImpPagado, ImpSaldoInsoluto;
    public int NumParcialidad;
    public List<TaxLine> Traslados = [], Retenciones = [];
}

public sealed class Pago
{
    public DateTime FechaPago;
    public string FormaDePagoP = "", MonedaP = "";
    public decimal TipoCambioP = 1, Monto;
    public List<Docto> Doctos = [];
}

/// <summary>A payroll line: Tipo is the SAT key (TipoPercepcion, TipoDeduccion, TipoOtroPago).</summary>
public sealed record NominaLine(string Grupo, string Tipo, string Clave, string Concepto, decimal Gravado, decimal Exento)
{
    public decimal Importe => Gravado + Exento;
}

public sealed class Nomina
{
    public string Version = "", TipoNomina = "", RegistroPatronal = "", RfcPatronOrigen = "", Curp = "", NumSeguridadSocial = "",
        Antiguedad = "", TipoContrato = "", Sindicalizado = "", TipoJornada = "", TipoRegimen = "", NumEmpleado = "", Departamento = "",
        Puesto = "", RiesgoPuesto = "", PeriodicidadPago = "", Banco = "", CuentaBancaria = "";
    public DateTime FechaPago, FechaInicialPago, FechaFinalPago, FechaInicioRelLaboral;
    public int NumDiasPagados;
    public decimal SalarioBaseCotApor, SalarioDiarioIntegrado, TotalPercepciones, TotalDeducciones, TotalOtrosPagos, SubsidioCausado;
    /// <summary>Grupo is "Percepcion", "Deduccion" or "OtroPago".</summary>
    public List<NominaLine> Lineas = [];
}

/// <summary>
/// One CFDI read from its XML: header, amounts, concepts with their taxes, related CFDI, payment and
/// payroll complements, the raw bytes, and the SAT status that the XML does not carry.
/// </summary>
public sealed class CfdiRecord
{
    /// <summary>Store-wide number, kept when the same UUID is stored again.</summary>
    public int Id;
    public string Uuid = "", Version = "", Serie = "", Folio = "", FormaPago = "", MetodoPago = "", TipoDeComprobante = "", Moneda = "",
        Exportacion = "", LugarExpedicion = "", Confirmacion = "", CondicionesDePago = "",
        EmisorRfc = "", EmisorNombre = "", EmisorRegimen = "", EmisorFacAtrAdquirente = "",
        ReceptorRfc = "", ReceptorNombre = "", ReceptorDomicilio = "", ReceptorRegimen = "", UsoCfdi = "", ReceptorResidenciaFiscal = "", ReceptorNumRegIdTrib = "",
        InformacionGlobalPeriodicidad = "", InformacionGlobalMeses = "", RfcPac = "";
    public int InformacionGlobalAño;
    public DateTime Fecha, FechaTimbrado;
    public decimal TipoCambio = 1, SubTotal, Descuento, Total;
    public List<Concepto> Conceptos = [];
    public List<(string TipoRelacion, string Uuid)> Relacionados = [];
    public List<Pago> Pagos = [];
    public Nomina? Nomina;
    public byte[] Xml = [];
    // Status from estado.json (or a later metadata upload).
    public string Estatus = "Vigente", EstatusCancelacion = "", EstatusProcesoCancelacion = "";
    public DateTime? FechaCancelacion;

    public bool Cancelado => Estatus == "Cancelado";
    public IEnumerable<TaxLine> Traslados => Conceptos.SelectMany(x => x.Traslados);
    public IEnumerable<TaxLine> Retenciones => Conceptos.SelectMany(x => x.Retenciones);

    /// <summary>Emitidos when the taxpayer issued it, Recibidos when it received it, else "".</summary>
    public string Direction(string rfc) =>
        EmisorRfc.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Emitidos"
        : ReceptorRfc.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Recibidos" : "";

    public (string Rfc, string Nombre, string Regimen) Counterparty(string rfc) =>
        Direction(rfc) == "Emitidos" ? (ReceptorRfc, ReceptorNombre, ReceptorRegimen) : (EmisorRfc, EmisorNombre, EmisorRegimen);
}
