/*
 * Plain data types for a tax view in two matching sets: an R set whose detail rows end in
 * retention fields and a T set whose detail rows end in trasladado fields. Each set has a summary
 * row, an Ejercicio/Periodo parameter type, a container of lists and a row shape for local taxes.
 * None of the types holds logic; containers create their lists through property initializers,
 * strings default to empty and numbers to zero. The VisorSAT using supplies the row types the
 * containers reuse for ingresos, pagos, nominas and retenciones detail.
 */
using System.Collections.Generic;
using CalnoTia.Objetos.VisorSAT;

namespace CalnoTia.Objetos.VisorImpuestos
{
    /// <summary>
    /// Summary row: one Importe labelled by the text fields TipoConsulta, TipoDeComprobante,
    /// RegimenFiscal, TipoImpuesto and Concepto; sealed, like most types in this file.
    /// </summary>
    public sealed class oVisorCfdiImpuestosR
    {
        public string TipoConsulta { get; set; } = "";
        public decimal Importe { get; set; }
        public string TipoDeComprobante { get; set; } = "";
        public string RegimenFiscal { get; set; } = "";
        public string TipoImpuesto { get; set; } = "";
        public string Concepto { get; set; } = "";
    }

    /// <summary>
    /// Carries only Ejercicio and Periodo as plain ints with no range checks; both are 0 on a new
    /// instance.
    /// </summary>
    public sealed class oVisorCfdiImpuestosRP
    {
        public int Ejercicio { get; set; }
        public int Periodo { get; set; }
    }

    /// <summary>
    /// Each property initializer creates its list empty when the object is built, so Add works at
    /// once; the setters stay public, so a list can still be replaced.
    /// </summary>
    public sealed class lstVisorCfdiImpuestosR
    {
        public List<oVisorCfdiImpuestosR> lstAcumulados { get; set; } = [];
        public List<olstVisorSATIngresosRDetalle> lstVisorSATIngresos { get; set; } = [];
        public List<olstVisorSATPagosRDetalle> lstVisorSATPagos { get; set; } = [];
        /// <summary>
        /// Unlike lstVisorCfdiImpuestosT, this container also holds nominas rows and retention
        /// rows, both typed from the VisorSAT namespace.
        /// </summary>
        public List<olstVisorSATNominas> lstVisorSATNominas { get; set; } = [];
        public List<olstVisorSATRetencionesRDetalle> lstRetencionRetencionesPagos { get; set; } = [];
    }

    /// <summary>
    /// Detail row that joins header fields, concept fields such as Cantidad, ValorUnitario, Importe
    /// and ClaveProdServ, payment fields and a single retention record at its end.
    /// </summary>
    public sealed class oVisorConceptosImpuestosR
    {
        /// <summary>
        /// Date parts are kept as separate ints beside the FechaCFDI and FechaTimbrado strings;
        /// nothing here keeps them in agreement, and unlike the duplicates detail row there is no
        /// DiaPago field.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        public int EjercicioPago { get; set; }
        public int PeriodoPago { get; set; }
        public int InformacionGlobalAño { get; set; }
        public string UUID { get; set; } = "";
        public string VersionCFDI { get; set; } = "";
        public string Serie { get; set; } = "";
        public string Folio { get; set; } = "";
        public string FechaCFDI { get; set; } = "";
        public decimal TipoCambio { get; set; }
        public string InformacionGlobalPeriodicidad { get; set; } = "";
        public string InformacionGlobalMeses { get; set; } = "";
        public string Exportacion { get; set; } = "";
        public string LugarExpedicion { get; set; } = "";
        public string Confirmacion { get; set; } = "";
        public string CondicionesDePago { get; set; } = "";
        public string FormaDePago { get; set; } = "";
        public string MetodoDePago { get; set; } = "";
        public string TipoDeComprobante { get; set; } = "";
        public string EmisorRFC { get; set; } = "";
        public string EmisorNombre { get; set; } = "";
        public string EmisorRegimenFiscal { get; set; } = "";
        public string EmisorFacAtrAdquiriente { get; set; } = "";
        public string ReceptorRFC { get; set; } = "";
        public string ReceptorNombre { get; set; } = "";
        public string ReceptorDomicilioFiscal { get; set; } = "";
        public string ReceptorRegimenFiscal { get; set; } = "";
        public string ReceptorUsoCFDI { get; set; } = "";
        public string ReceptorResidenciaFiscal { get; set; } = "";
        public string ReceptorNumReg { get; set; } = "";
        public string FechaTimbrado { get; set; } = "";
        public string EstadoComprobante { get; set; } = "";
        public decimal Cantidad { get; set; }
        public decimal ValorUnitario { get; set; }
        public string Moneda { get; set; } = "";
        public decimal Descuento { get; set; }
        public decimal Importe { get; set; }
        public string ObjetoImp { get; set; } = "";
        public string ClaveProdServ { get; set; } = "";
        public string NoIdentificacion { get; set; } = "";
        public string ClaveUnidad { get; set; } = "";
        public string Unidad { get; set; } = "";
        public string Descripcion { get; set; } = "";
        /// <summary>
        /// The fields ending in Pago form a second group beside the header FormaDePago, Moneda and
        /// TipoCambio; both exchange rates default to 0 when unset.
        /// </summary>
        public string IdDocumentoPago { get; set; } = "";
        public string FormaDePagoPago { get; set; } = "";
        public string MonedaPago { get; set; } = "";
        public decimal TipoCambioPago { get; set; }
        public string ObjetoImpDRPago { get; set; } = "";
        /// <summary>
        /// Each row holds exactly one retention record (Base, Impuesto, TipoFactor, TasaOCuota and
        /// Importe); the class has no collection for more than one.
        /// </summary>
        public decimal BaseRetencion { get; set; }
        public string ImpuestoRetencion { get; set; } = "";
        public string TipoFactorRetencion { get; set; } = "";
        public decimal TasaOCuotaRetencion { get; set; }
        public decimal ImporteRetencion { get; set; }
    }

    /// <summary>
    /// Narrower row for local retentions: identification fields plus one local tax name, rate and
    /// amount, with no date parts or period fields, unlike its traslado counterpart.
    /// </summary>
    public sealed class oVisorConceptosImpuestosRLocales
    {
        public string UUID { get; set; } = "";
        public string TipoDeComprobante { get; set; } = "";
        public string EmisorRFC { get; set; } = "";
        public string EmisorNombre { get; set; } = "";
        public string ReceptorRFC { get; set; } = "";
        public string ReceptorNombre { get; set; } = "";
        public string FechaCFDI { get; set; } = "";
        public string ImpuestoLocalRetenido { get; set; } = "";
        public decimal TasaLocalRetencion { get; set; }
        public decimal ImporteImpuestoLocalRetenido { get; set; }
    }

    /// <summary>
    /// Summary row for the T set; it matches the R summary except that RegimenFiscal is absent and
    /// TipoImpuestoImporte is added.
    /// </summary>
    public sealed class oVisorCfdiImpuestosT
    {
        public string TipoConsulta { get; set; } = "";
        public decimal Importe { get; set; }
        public string TipoDeComprobante { get; set; } = "";
        public string TipoImpuesto { get; set; } = "";
        public string TipoImpuestoImporte { get; set; } = "";
        public string Concepto { get; set; } = "";
    }

    /// <summary>
    /// Same Ejercicio/Periodo pair as the R parameter type, kept as a separate class so each set
    /// has its own type.
    /// </summary>
    public sealed class oVisorCfdiImpuestosTP
    {
        public int Ejercicio { get; set; }
        public int Periodo { get; set; }
    }

    /// <summary>
    /// Carries fewer lists than lstVisorCfdiImpuestosR: only the summary, ingresos and pagos lists,
    /// each created empty by its initializer.
    /// </summary>
    public sealed class lstVisorCfdiImpuestosT
    {
        public List<oVisorCfdiImpuestosT> lstAcumulados { get; set; } = [];
        public List<olstVisorSATIngresosRDetalle> lstVisorSATIngresos { get; set; } = [];
        public List<olstVisorSATPagosRDetalle> lstVisorSATPagos { get; set; } = [];
    }

    /// <summary>
    /// Same fields in the same order as oVisorConceptosImpuestosR up to ObjetoImpDRPago; only the
    /// five tax fields at the end differ.
    /// </summary>
    public sealed class oVisorConceptosImpuestosT
    {
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        public int EjercicioPago { get; set; }
        public int PeriodoPago { get; set; }
        public int InformacionGlobalAño { get; set; }
        public string UUID { get; set; } = string.Empty;
        public string VersionCFDI { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string FechaCFDI { get; set; } = string.Empty;
        public decimal TipoCambio { get; set; }
        public string InformacionGlobalPeriodicidad { get; set; } = string.Empty;
        public string InformacionGlobalMeses { get; set; } = string.Empty;
        public string Exportacion { get; set; } = string.Empty;
        public string LugarExpedicion { get; set; } = string.Empty;
        public string Confirmacion { get; set; } = string.Empty;
        public string CondicionesDePago { get; set; } = string.Empty;
        public string FormaDePago { get; set; } = string.Empty;
        public string MetodoDePago { get; set; } = string.Empty;
        public string TipoDeComprobante { get; set; } = string.Empty;
        public string EmisorRFC { get; set; } = string.Empty;
        public string EmisorNombre { get; set; } = string.Empty;
        public string EmisorRegimenFiscal { get; set; } = string.Empty;
        public string EmisorFacAtrAdquiriente { get; set; } = string.Empty;
        public string ReceptorRFC { get; set; } = string.Empty;
        public string ReceptorNombre { get; set; } = string.Empty;
        public string ReceptorDomicilioFiscal { get; set; } = string.Empty;
        public string ReceptorRegimenFiscal { get; set; } = string.Empty;
        public string ReceptorUsoCFDI { get; set; } = string.Empty;
        public string ReceptorResidenciaFiscal { get; set; } = string.Empty;
        public string ReceptorNumReg { get; set; } = string.Empty;
        public string FechaTimbrado { get; set; } = string.Empty;
        public string EstadoComprobante { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public decimal ValorUnitario { get; set; }
        public string Moneda { get; set; } = string.Empty;
        public decimal Descuento { get; set; }
        public decimal Importe { get; set; }
        public string ObjetoImp { get; set; } = string.Empty;
        public string ClaveProdServ { get; set; } = string.Empty;
        public string NoIdentificacion { get; set; } = string.Empty;
        public string ClaveUnidad { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string IdDocumentoPago { get; set; } = string.Empty;
        public string FormaDePagoPago { get; set; } = string.Empty;
        public string MonedaPago { get; set; } = string.Empty;
        public decimal TipoCambioPago { get; set; }
        public string ObjetoImpDRPago { get; set; } = string.Empty;
        /// <summary>
        /// One trasladado record per row: Base, Impuesto, TipoFactor, TasaOCuota and Importe, each
        /// empty or 0 until set.
        /// </summary>
        public decimal BaseTrasladado { get; set; }
        public string ImpuestoTrasladado { get; set; } = string.Empty;
        public string TipoFactorTrasladado { get; set; } = string.Empty;
        public decimal TasaOCuotaTrasladado { get; set; }
        public decimal ImporteTrasladado { get; set; }
    }

    /// <summary>
    /// Unlike the other types in this file this class is not sealed. It carries the header and CFDI
    /// date fields of the detail rows, without concept or payment fields, and ends with one local
    /// traslado name, rate and amount.
    /// </summary>
    public class oVisorConceptosImpuestosTLocales
    {
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        public int InformacionGlobalAño { get; set; }
        public string UUID { get; set; } = string.Empty;
        public string VersionCFDI { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string FechaCFDI { get; set; } = string.Empty;
        public decimal TipoCambio { get; set; }
        public string InformacionGlobalPeriodicidad { get; set; } = string.Empty;
        public string InformacionGlobalMeses { get; set; } = string.Empty;
        public string Exportacion { get; set; } = string.Empty;
        public string LugarExpedicion { get; set; } = string.Empty;
        public string Confirmacion { get; set; } = string.Empty;
        public string CondicionesDePago { get; set; } = string.Empty;
        public string FormaDePago { get; set; } = string.Empty;
        public string MetodoDePago { get; set; } = string.Empty;
        public string TipoDeComprobante { get; set; } = string.Empty;
        public string EmisorRFC { get; set; } = string.Empty;
        public string EmisorNombre { get; set; } = string.Empty;
        public string EmisorRegimenFiscal { get; set; } = string.Empty;
        public string EmisorFacAtrAdquiriente { get; set; } = string.Empty;
        public string ReceptorRFC { get; set; } = string.Empty;
        public string ReceptorNombre { get; set; } = string.Empty;
        public string ReceptorDomicilioFiscal { get; set; } = string.Empty;
        public string ReceptorRegimenFiscal { get; set; } = string.Empty;
        public string ReceptorUsoCFDI { get; set; } = string.Empty;
        public string ReceptorResidenciaFiscal { get; set; } = string.Empty;
        public string ReceptorNumReg { get; set; } = string.Empty;
        public string FechaTimbrado { get; set; } = string.Empty;
        public string EstadoComprobante { get; set; } = string.Empty;
        public string Moneda { get; set; } = string.Empty;
        /// <summary>
        /// These three fields mirror the local fields of oVisorConceptosImpuestosRLocales;
        /// TasaLocalTraslado and ImporteImpuestoLocalTraslado default to 0.
        /// </summary>
        public string ImpuestoLocalTraslado { get; set; } = string.Empty;
        public decimal TasaLocalTraslado { get; set; }
        public decimal ImporteImpuestoLocalTraslado { get; set; }
    }
}
