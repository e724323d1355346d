/*
 * Holds one flat record of a CFDI with identity, dates, parties, payment data and tax amounts
 * split into Base and amount pairs. Every string property starts as an empty string and every
 * numeric one as zero, so a new instance never yields null text. No property validates, derives or
 * links another: totals, per-suffix breakdowns and split dates are all plain storage, and whatever
 * fills the record must keep them consistent. oVisorCFDINoConformesGuiaSATP shares EjercicioCFDI,
 * PeriodoCFDI and TipoDeComprobante with this type under the same names and types.
 */
namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    public class oVisorCFDINoConformesGuiaSATR
    {
        /// <summary>
        /// Text fields default to an empty string rather than null, so calling members such as
        /// Length or Trim on an unset value returns normally instead of throwing.
        /// </summary>
        public string VersionCFDI { get; set; } = "";
        public string Serie { get; set; } = "";
        public string Folio { get; set; } = "";
        /// <summary>
        /// FechaCFDI is kept as text while EjercicioCFDI, PeriodoCFDI and DiaCFDI hold integer
        /// parts; nothing here derives one from the other, so changing one means updating the
        /// others by hand.
        /// </summary>
        public string FechaCFDI { get; set; } = "";
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        /// <summary>
        /// The Pago integers are independent of the CFDI integers above and read 0 until set, so a
        /// record with no payment data shows EjercicioPago 0, not the CFDI's value.
        /// </summary>
        public int EjercicioPago { get; set; }
        public int PeriodoPago { get; set; }
        public int DiaPago { get; set; }

        /// <summary>
        /// InformacionGlobalAño is an int and reads 0 when unset, while its two sibling text fields
        /// read as empty strings.
        /// </summary>
        public string InformacionGlobalPeriodicidad { get; set; } = "";
        public int InformacionGlobalAño { get; set; }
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
        /// <summary>
        /// UUID is plain text with no format check; every unset record carries the same empty
        /// string here.
        /// </summary>
        public string UUID { get; set; } = "";
        public string EstadoComprobante { get; set; } = "";
        public string Moneda { get; set; } = "";
        /// <summary>
        /// TipoCambio and TipoCambioP read 0 when unset, not 1; for example, multiplying a Monto of
        /// 100 by an unset TipoCambioP gives 0.
        /// </summary>
        public decimal TipoCambio { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        /// <summary>
        /// SubTotalNeto is a stored value; nothing in this class ties it to SubTotal or Descuento.
        /// </summary>
        public decimal SubTotalNeto { get; set; }
        /// <summary>
        /// IdDocumentoPago through ImpPagado live in the same flat record, so one instance carries
        /// both comprobante-level and payment-level amounts.
        /// </summary>
        public string IdDocumentoPago { get; set; } = "";
        public string MonedaP { get; set; } = "";
        public decimal TipoCambioP { get; set; }
        public decimal Monto { get; set; }
        public decimal ImpPagado { get; set; }

        /// <summary>
        /// Retenciones come as Base and amount pairs per name suffix, then an OtrasTasas pair and
        /// an overall ISR pair; the overall pair is a separate stored value, not a sum kept by this
        /// class.
        /// </summary>
        public decimal TotalRetencionesBaseISR1 { get; set; }
        public decimal TotalRetencionesISR1 { get; set; }
        public decimal TotalRetencionesBaseISR125 { get; set; }
        public decimal TotalRetencionesISR125 { get; set; }
        public decimal TotalRetencionesBaseISR21 { get; set; }
        public decimal TotalRetencionesISR21 { get; set; }
        public decimal TotalRetencionesBaseISR4 { get; set; }
        public decimal TotalRetencionesISR4 { get; set; }
        public decimal TotalRetencionesBaseISR5 { get; set; }
        public decimal TotalRetencionesISR5 { get; set; }
        public decimal TotalRetencionesBaseISR8 { get; set; }
        public decimal TotalRetencionesISR8 { get; set; }
        public decimal TotalRetencionesBaseISR10 { get; set; }
        public decimal TotalRetencionesISR10 { get; set; }
        public decimal TotalRetencionesBaseISR35 { get; set; }
        public decimal TotalRetencionesISR35 { get; set; }
        public decimal TotalRetencionesBaseISROtrasTasas { get; set; }
        public decimal TotalRetencionesISROtrasTasas { get; set; }
        public decimal TotalRetencionesBaseISR { get; set; }
        public decimal TotalRetencionesISR { get; set; }

        /// <summary>
        /// IVA retenciones follow the same pair layout, while IEPS retenciones at the end of this
        /// group have only an overall pair with no per-suffix breakdown.
        /// </summary>
        public decimal TotalRetencionesBaseIVA4 { get; set; }
        public decimal TotalRetencionesIVA4 { get; set; }
        public decimal TotalRetencionesBaseeIVA53334 { get; set; }
        public decimal TotalRetencionesIVA53334 { get; set; }
        public decimal TotalRetencionesBaseIVA8 { get; set; }
        public decimal TotalRetencionesIVA8 { get; set; }
        public decimal TotalRetencionesBaseIVA106667 { get; set; }
        public decimal TotalRetencionesIVA106667 { get; set; }
        public decimal TotalRetencionesBaseIVA16 { get; set; }
        public decimal TotalRetencionesIVA16 { get; set; }
        public decimal TotalRetencionesBaseIVAOtrasTasas { get; set; }
        public decimal TotalRetencionesIVAOtrasTasas { get; set; }
        public decimal TotalRetencionesBaseIVA { get; set; }
        public decimal TotalRetencionesIVA { get; set; }
        public decimal TotalRetencionesBaseIEPS { get; set; }
        public decimal TotalRetencionesIEPS { get; set; }

        /// <summary>
        /// Traslados start with base-only entries (NoObjeto, IVAExento, IVA0) that have no matching
        /// Impuesto property, then Base and Impuesto pairs per suffix and the overall IVA pair.
        /// </summary>
        public decimal TotalTrasladosBaseNoObjeto { get; set; }
        public decimal TotalTrasladosBaseIVAExento { get; set; }
        public decimal TotalTrasladosBaseIVA0 { get; set; }
        public decimal TotalTrasladosBaseIVA8 { get; set; }
        public decimal TotalTrasladosImpuestoIVA8 { get; set; }
        public decimal TotalTrasladosBaseIVA16 { get; set; }
        public decimal TotalTrasladosImpuestoIVA16 { get; set; }
        public decimal TotalTrasladosBaseIVAOtrasTasas { get; set; }
        public decimal TotalTrasladosImpuestoIVAOtrasTasas { get; set; }
        public decimal TotalTrasladosBaseIVA { get; set; }
        public decimal TotalTrasladosImpuestoIVA { get; set; }

        /// <summary>
        /// IEPS traslados repeat that layout: Exento and 0 are base-only, each numbered suffix plus
        /// OtrasTasas and Cuota has a Base and Impuesto pair, and the last pair is the overall IEPS
        /// amount.
        /// </summary>
        public decimal TotalTrasladosBaseIEPSExento { get; set; }
        public decimal TotalTrasladosBaseIEPS0 { get; set; }
        public decimal TotalTrasladosBaseIEPS3 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS3 { get; set; }
        public decimal TotalTrasladosBaseIEPS6 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS6 { get; set; }
        public decimal TotalTrasladosBaseIEPS7 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS7 { get; set; }
        public decimal TotalTrasladosBaseIEPS8 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS8 { get; set; }
        public decimal TotalTrasladosBaseIEPS9 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS9 { get; set; }
        public decimal TotalTrasladosBaseIEPS25 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS25 { get; set; }
        public decimal TotalTrasladosBaseIEPS27 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS27 { get; set; }
        public decimal TotalTrasladosBaseIEPS30 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS30 { get; set; }
        public decimal TotalTrasladosBaseIEPS50 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS50 { get; set; }
        public decimal TotalTrasladosBaseIEPS53 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS53 { get; set; }
        public decimal TotalTrasladosBaseIEPS160 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS160 { get; set; }
        public decimal TotalTrasladosBaseIEPSOtrasTasas { get; set; }
        public decimal TotalTrasladosImpuestoIEPSOtrasTasas { get; set; }
        public decimal TotalTrasladosBaseIEPSCuota { get; set; }
        public decimal TotalTrasladosImpuestoIEPSCuota { get; set; }
        public decimal TotalTrasladosBaseIEPS { get; set; }
        public decimal TotalTrasladosImpuestoIEPS { get; set; }

        /// <summary>
        /// Local taxes keep only a trasladados total and a retenidos total, with no base and no
        /// breakdown.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }

        /// <summary>
        /// Total is independent of every component above; an instance can hold a Total that does
        /// not match SubTotal and the tax amounts, and nothing here flags it.
        /// </summary>
        public decimal Total { get; set; }

        /// <summary>
        /// Categoria and RiesgoFiscal are free text defaulting to an empty string, with no set of
        /// allowed values enforced here.
        /// </summary>
        public string Categoria { get; set; } = "";
        public string RiesgoFiscal { get; set; } = "";
    }
}
