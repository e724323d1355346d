/*
 * Defines the row type for the deferred-payment income integration: a flat set of auto-properties
 * with no logic, so every total, validation amount and period number holds only what the code that
 * fills it sets. Text properties start as string.Empty and numbers at zero, so a new row never
 * carries null text and needs no null checks when bound or serialized. Its tax properties use the
 * same names as the per-type summary row and the income detail row, so values can be copied or
 * summed across those types by property name.
 */
namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    /// <summary>
    /// One invoice row of the deferred-payment income integration: the same fields as the balance
    /// row, plus the query (Emitidos or Recibidos) that produced it.
    /// </summary>
    public class olstVisorSATInresosPPDR
    {
        /// <summary>
        /// CfdiDO, CfdiDR and UuidO are set only by callers; an unset int reads 0 and an unset
        /// string reads empty, and a consumer cannot tell those apart from a real zero or a real
        /// blank value.
        /// </summary>
        public int CfdiDO { get; set; }
        public int CfdiDR { get; set; }
        public string UuidO { get; set; } = string.Empty;
        public string VersionCFDI { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        /// <summary>
        /// The invoice date is kept as text, so no parsing or time-zone conversion happens here and
        /// sorting on it compares characters; the year, month and day that follow are separate
        /// ints, and nothing here keeps them in step with FechaCFDI.
        /// </summary>
        public string FechaCFDI { get; set; } = string.Empty;
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        /// <summary>
        /// The payment date parts and the EjercicioR and PeriodoR pair are set independently of the
        /// invoice date parts, so one row can carry an invoice month and a payment month that
        /// differ; the per-type summary row keeps only the R pair.
        /// </summary>
        public int EjercicioPago { get; set; }
        public int PeriodoPago { get; set; }
        public int DiaPago { get; set; }
        public int EjercicioR { get; set; }
        public int PeriodoR { get; set; }
        public string InformacionGlobalPeriodicidad { get; set; } = string.Empty;
        public int InformacionGlobalAño { get; set; }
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
        public string UUID { get; set; } = string.Empty;
        public string EstadoComprobante { get; set; } = string.Empty;
        public string Moneda { get; set; } = string.Empty;
        /// <summary>
        /// Exchange rate and money values are decimal, so sums over many rows keep exact cents with
        /// no binary floating-point drift; an unset TipoCambio reads 0, not 1, so multiplying an
        /// amount by it gives 0.
        /// </summary>
        public decimal TipoCambio { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        /// <summary>
        /// SubTotalNeto is stored, not derived: nothing here subtracts Descuento from SubTotal, so
        /// changing either one leaves it as it was.
        /// </summary>
        public decimal SubTotalNeto { get; set; }

        /// <summary>
        /// ISR withholdings come as base-then-amount pairs, one pair per name suffix, followed by
        /// an OtrasTasas pair and the unsuffixed pair; the class does not add the suffixed pairs
        /// into the unsuffixed one, so that pair is only as consistent as the code that loads it.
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
        /// IVA withholdings follow the same base-then-amount pattern and end in an unsuffixed pair;
        /// IEPS withholding has only the single unsuffixed pair, with no per-suffix breakdown.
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
        /// Transferred IVA starts with three base-only fields, NoObjeto, IVAExento and IVA0, that
        /// have no tax counterpart, then base-and-tax pairs; code that walks these properties as
        /// strict pairs must skip those three or it falls out of step.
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
        /// Transferred IEPS repeats that layout: IEPSExento and IEPS0 are base-only, and the rest
        /// are base-and-tax pairs, including a Cuota pair and the unsuffixed pair, which nothing
        /// here sums from the others.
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
        /// Local taxes carry only amounts, one transferred and one withheld, with no base property.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }

        /// <summary>
        /// Total, ValidacionImportes and DiferenciaValidacion are independent stored values; no
        /// property recomputes one from the others or from the tax fields above.
        /// </summary>
        public decimal Total { get; set; }
        public decimal ValidacionImportes { get; set; }
        public decimal DiferenciaValidacion { get; set; }

        /// <summary>
        /// TotalValorTipoCambio is also stored as given; nothing here multiplies Total by
        /// TipoCambio to produce it.
        /// </summary>
        public decimal TotalValorTipoCambio { get; set; }

        /// <summary>
        /// Reconciliation note of the chain the row belongs to; empty when there is none.
        /// </summary>
        public string ConciliacionPPD { get; set; } = string.Empty;

        /// <summary>
        /// Which query produced the row, so issued and received rows can share one list.
        /// </summary>
        public string TipoConsulta { get; set; } = string.Empty;
    }
}
