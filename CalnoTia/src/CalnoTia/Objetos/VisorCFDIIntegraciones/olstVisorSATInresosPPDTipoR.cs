/*
 * Defines the per-type summary row of the deferred-payment income result, the element type of one
 * of the four lists in the result container. It holds counts and sums as plain auto-properties, so
 * nothing here aggregates detail rows; every figure it shows comes from the code that fills it.
 * Strings start empty and numbers at zero, so a type or period with no invoices can still be shown
 * as an all-zero row.
 */
namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    /// <summary>
    /// Summary row of deferred-payment income for one reporting period and invoice type (I, E or
    /// P): the same fields as the row split by payment period, without the payment year and month.
    /// </summary>
    public class olstVisorSATInresosPPDTipoR
    {
        /// <summary>
        /// EjercicioR and PeriodoR are the period the row is reported in.
        /// </summary>
        public int EjercicioR { get; set; }
        public int PeriodoR { get; set; }
        /// <summary>
        /// TipoDeComprobante is free text; nothing here limits it to the invoice types named in the
        /// class summary, so a grouping key outside them passes through unchanged.
        /// </summary>
        public string TipoDeComprobante { get; set; } = string.Empty;
        /// <summary>
        /// NCfdi is an int count, so it holds no fractions and reads 0 for a group that was never
        /// filled.
        /// </summary>
        public int NCfdi { get; set; }
        /// <summary>
        /// The four headline amounts are stored apart from the detailed tax fields below; nothing
        /// here computes MontoTotal from the other three or ties ImpuestosRetenciones and
        /// ImpuestosTraslados to the detailed sums.
        /// </summary>
        public decimal MontoSinImpuestos { get; set; }
        public decimal ImpuestosRetenciones { get; set; }
        public decimal ImpuestosTraslados { get; set; }
        public decimal MontoTotal { get; set; }

        /// <summary>
        /// Withholding fields match the detail row's names one for one, so a summing step can add
        /// each detail property into the property of the same name; each base sits next to its
        /// amount, with the OtrasTasas pair and the unsuffixed pair last in the ISR block.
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
        /// IVA withholdings keep the base-then-amount order and end in an unsuffixed pair; IEPS
        /// withholding has only one combined pair.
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
        /// NoObjeto, IVAExento and IVA0 are base-only with no tax counterpart, so a loop that
        /// treats the transferred fields as strict pairs goes out of step here.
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
        /// IEPSExento and IEPS0 are base-only as well; the remaining IEPS fields, including Cuota,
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
        /// Local taxes are amounts only, one transferred and one withheld, with no base.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }
    }
}
