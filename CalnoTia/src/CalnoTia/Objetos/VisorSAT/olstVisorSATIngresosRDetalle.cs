/*
 * Defines the flat row used for each invoice in the income view, with no methods and no logic:
 * every date part, tax bucket, total and validation figure is stored as given. Strings default to
 * string.Empty and numbers to zero, so a new row never has null text. Its tax fields share their
 * names with the deferred-payment rows in the integration namespace, but the header differs: this
 * row adds Id and Conceptos and has no payment-date, reporting-period, exchange-rate-value or
 * reconciliation fields.
 */
namespace CalnoTia.Objetos.VisorSAT
{
    /// <summary>
    /// One invoice row for the income view: the same fields as the expense detail row, plus the row
    /// id and the query (Emitidos or Recibidos) that produced it.
    /// </summary>
    public class olstVisorSATIngresosRDetalle
    {
        /// <summary>
        /// Id is an int that starts at 0; nothing here assigns it or checks that it is unique, so
        /// rows built without it all share 0.
        /// </summary>
        public int Id { get; set; }
        public string UUID { get; set; } = string.Empty;
        public string VersionCFDI { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        /// <summary>
        /// The invoice date stays text, so nothing here parses it; the year, month and day ints
        /// beside it are set separately and are not checked against it.
        /// </summary>
        public string FechaCFDI { get; set; } = string.Empty;
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        /// <summary>
        /// InformacionGlobalMeses comes before InformacionGlobalAño here, the reverse of the
        /// deferred-payment row, so mapping between the two by position rather than by name would
        /// mix them up.
        /// </summary>
        public string InformacionGlobalPeriodicidad { get; set; } = string.Empty;
        public string InformacionGlobalMeses { get; set; } = string.Empty;
        public int InformacionGlobalAño { get; set; }
        public string Exportacion { get; set; } = string.Empty;
        public string LugarExpedicion { get; set; } = string.Empty;
        public string Confirmacion { get; set; } = string.Empty;
        /// <summary>
        /// TipoCambio is decimal and starts at 0, not 1, so multiplying an amount by an unset rate
        /// gives 0.
        /// </summary>
        public decimal TipoCambio { get; set; }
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
        /// <summary>
        /// FechaTimbrado is also plain text, so comparing or sorting it here is by characters, not
        /// by time.
        /// </summary>
        public string FechaTimbrado { get; set; } = string.Empty;
        public string EstadoComprobante { get; set; } = string.Empty;
        public string Moneda { get; set; } = string.Empty;
        /// <summary>
        /// SubTotalNeto is stored rather than computed, so it does not follow later changes to
        /// SubTotal or Descuento.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotalNeto { get; set; }
        /// <summary>
        /// ISR withholdings are base-then-amount pairs per name suffix, then an OtrasTasas pair and
        /// the unsuffixed pair, which the class never fills from the others.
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
        /// The first three transferred-tax fields are base-only, with no tax property to pair with,
        /// so pair-wise processing must skip them.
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
        /// In the IEPS transfers, IEPSExento and IEPS0 are base-only; the rest, including Cuota,
        /// are base-and-tax pairs.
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
        /// Local taxes hold only a transferred and a withheld amount, with no base.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }
        /// <summary>
        /// Total, ValidacionImportes and DiferenciaValidacion are separate stored values; nothing
        /// here derives one from the others or from the tax fields.
        /// </summary>
        public decimal Total { get; set; }
        public decimal ValidacionImportes { get; set; }
        public decimal DiferenciaValidacion { get; set; }
        /// <summary>
        /// Conceptos is one string rather than a collection, so any line-item detail travels as
        /// text that this class neither parses nor counts.
        /// </summary>
        public string Conceptos { get; set; } = string.Empty;
        /// <summary>
        /// Which query produced the row, so issued and received rows can share one list.
        /// </summary>
        public string TipoConsulta { get; set; } = string.Empty;
    }
}
