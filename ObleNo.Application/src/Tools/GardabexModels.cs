/*
 * Plain data shapes for a reconciliation between sales, accounting and SAT data. The two import
 * row classes carry incoming sales and accounting lines with `double` amounts. The two result row
 * classes carry reconciled lines with `decimal` amounts, and `GardabexReconciliationData` bundles
 * one list of each. The request records pair `Mac` and `RfcContribuyente` with either a fiscal
 * year and period, for queries, or the two import lists, for imports. None of these types validate
 * their values.
 */
namespace ObleNo.Application.Tools;

/// <summary>
/// Year and period filter; both default to 0 when not set, so a caller must assign them explicitly.
/// </summary>
public sealed class GardabexReconciliationParameter
{
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
}

/// <summary>
/// One incoming sales movement; string properties start as empty strings rather than null, and
/// SubTotal, Impuestos and Total are binary floating-point, so exact cent equality with decimal
/// results is not guaranteed.
/// </summary>
public sealed class GardabexSalesImportRow
{
    public string RfcContribuyente { get; set; } = "";
    public int ID { get; set; }
    public string Mov { get; set; } = "";
    public string MovID { get; set; } = "";
    public string Movimiento { get; set; } = "";
    public string Cliente { get; set; } = "";
    public DateTime FechaEmision { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public int Dia { get; set; }
    public string Almacen { get; set; } = "";
    public int Sucursal { get; set; }
    public double SubTotal { get; set; }
    public double Impuestos { get; set; }
    public double Total { get; set; }
    public string Poliza { get; set; } = "";
    public string PolizaConsecutivo { get; set; } = "";
    public string PolizaContable { get; set; } = "";
    public DateTime FechaRegistro { get; set; }
    public string Estatus { get; set; } = "";
    public string UUID { get; set; } = "";
    public string Agente { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Concepto { get; set; } = "";
    public string Referencia { get; set; } = "";
    public string Observaciones { get; set; } = "";
    /// <summary>
    /// Stored as an int flag rather than a bool; nothing in this class restricts it to 0 or 1.
    /// </summary>
    public int GeneraPoliza { get; set; }
}

/// <summary>
/// One incoming accounting line, with Debe and Haber held as separate double columns rather than a
/// signed amount.
/// </summary>
public sealed class GardabexAccountingImportRow
{
    public string Empresa { get; set; } = "";
    public int ID { get; set; }
    public double TipoCambio { get; set; }
    public string CuentaContable { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public DateTime FechaEmision { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public int Dia { get; set; }
    public string PolizaContable { get; set; } = "";
    public string Concepto { get; set; } = "";
    public double Debe { get; set; }
    public double Haber { get; set; }
    public string Origen { get; set; } = "";
    public string Mov { get; set; } = "";
    public string MovID { get; set; } = "";
    public string Movimiento { get; set; } = "";
    public int Sucursal { get; set; }
    public string Moneda { get; set; } = "";
    public string CentroCosto { get; set; } = "";
}

/// <summary>
/// One reconciled accounting line carrying three separate date, year and period triples, for sales,
/// accounting and CFDI, so a single line can straddle different periods on each side.
/// </summary>
public sealed class GardabexAccountingResultRow
{
    public string RfcContribuyente { get; set; } = "";
    public DateTime FechaProcesamiento { get; set; }
    public DateTime FechaVta { get; set; }
    public int EjercicioVta { get; set; }
    public int PeriodoVta { get; set; }
    public DateTime FechaContable { get; set; }
    public int EjercicioContable { get; set; }
    public int PeriodoContable { get; set; }
    public DateTime FechaCFDI { get; set; }
    public int EjercicioCFDI { get; set; }
    public int PeriodoCFDI { get; set; }
    public string Movimiento { get; set; } = "";
    public string Mov { get; set; } = "";
    public decimal Total_ExpVtas { get; set; }
    public string Concepto { get; set; } = "";
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public string Estatus_ExpVtas { get; set; } = "";
    public string UUID { get; set; } = "";
    public decimal ImporteMapeado_CFDI { get; set; }
    /// <summary>
    /// Holds a difference value supplied from elsewhere; this class does not compute it from Debe,
    /// Haber or the CFDI amounts.
    /// </summary>
    public decimal Diferencia_ContaSAT { get; set; }
    public string SemaforoIntegridad { get; set; } = "";
    public string CuentaContable { get; set; } = "";
    public string Descripcion_Cuenta { get; set; } = "";
    public string PolizaContable { get; set; } = "";
    public decimal TipoCambio { get; set; }
    public decimal SubTotal_CFDI { get; set; }
    public decimal Descuento_CFDI { get; set; }
    public decimal SubTotalNeto_CFDI { get; set; }
    public decimal Total_CFDI { get; set; }
    /// <summary>
    /// The Base, Descuento and Impuesto columns are independent values; nothing here enforces that
    /// BaseNeta equals BaseBruta minus Descuento.
    /// </summary>
    public decimal BaseBruta_IVA16 { get; set; }
    public decimal Descuento_IVA16 { get; set; }
    public decimal BaseNeta_IVA16 { get; set; }
    public decimal Impuesto_IVA16 { get; set; }
    public decimal BaseBruta_IVA0 { get; set; }
    public decimal Descuento_IVA0 { get; set; }
    public decimal BaseNeta_IVA0 { get; set; }
    public decimal BaseBruta_IEPS8 { get; set; }
    public decimal Descuento_IEPS8 { get; set; }
    public decimal Impuesto_IEPS8 { get; set; }
    public decimal Importe_Redondeo { get; set; }
    public decimal BaseBruta_Recarga_IVA16 { get; set; }
    public decimal BaseBruta_Recarga_IVA8 { get; set; }
    public string TipoDeComprobante { get; set; } = "";
    public string EstadoComprobante { get; set; } = "";
}

/// <summary>
/// One reconciled sales line, pairing the sales Total with TotalSAT and the sales status with
/// EstatusSAT.
/// </summary>
public sealed class GardabexSalesResultRow
{
    public string RfcContribuyente { get; set; } = "";
    public int Sucursal { get; set; }
    public string Reporte { get; set; } = "";
    public DateTime FechaEmision { get; set; }
    public string Movimiento { get; set; } = "";
    public string Mov { get; set; } = "";
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public string SerieFolio { get; set; } = "";
    public decimal Total { get; set; }
    public string PolizaContable { get; set; } = "";
    public decimal TotalSAT { get; set; }
    public string Usuario { get; set; } = "";
    public string Almacen { get; set; } = "";
    public string EstatusExpVtas { get; set; } = "";
    public string TipoComprobante { get; set; } = "";
    public string UUID { get; set; } = "";
    public string EstatusSAT { get; set; } = "";
    public string Indicador { get; set; } = "";
}

/// <summary>
/// Both lists are initialized to empty collections, so a freshly created instance never exposes
/// null lists.
/// </summary>
public sealed class GardabexReconciliationData
{
    public List<GardabexAccountingResultRow> lstConta { get; set; } = [];
    public List<GardabexSalesResultRow> lstVta { get; set; } = [];
}

/// <summary>
/// Request carrying only the device identifier and taxpayer.
/// </summary>
public sealed record GardabexParametersRequest(string Mac, string RfcContribuyente);

public sealed record GardabexQueryRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo);

/// <summary>
/// Import request sending both row lists in one call; the positional names lstV and lstC become the
/// record's property names.
/// </summary>
public sealed record GardabexImportRequest(
    string Mac,
    string RfcContribuyente,
    List<GardabexSalesImportRow> lstV,
    List<GardabexAccountingImportRow> lstC);
