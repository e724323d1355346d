/*
 * Holds one row of summed invoice figures: two integer counts, Cancelados and Vigentes, plus
 * decimal totals for subtotals, withheld taxes (Retenciones), transferred taxes (Traslados), local
 * taxes and the grand total. The class has no logic. Any sum or consistency between its fields
 * comes from the code that fills it. Each amount property has a same-named decimal counterpart in
 * olstVisorSATEgresosRDetalle, so figures can be copied or summed by matching names.
 */
namespace CalnoTia.Objetos.VisorSAT
{
    /// <summary>
    /// Every property is an auto-property with a public setter and no initializer. A new instance
    /// starts with every number at zero, so a zero cannot be told apart from a value that was never
    /// set.
    /// </summary>
    public class olstVisorSATEgresosRAgrupado
    {
        /// <summary>
        /// No range check is made on these ints, so a zero or negative year or period is stored as
        /// given. Code that groups or sorts by them must validate first.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int Cancelados { get; set; }
        public int Vigentes { get; set; }
        /// <summary>
        /// These three setters are independent and SubTotalNeto is not derived here. For example,
        /// SubTotal 1000 and Descuento 100 leave SubTotalNeto at 0 until something assigns 900.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotalNeto { get; set; }
        /// <summary>
        /// Withholding figures come in pairs: a Base property, then the withheld amount, with the
        /// name suffix telling the pairs apart. Decimal keeps cents exact when summed, so adding
        /// 0.10 ten times gives exactly 1.00.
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
        /// <summary>
        /// The OtrasTasas pair and the unsuffixed ISR pair are stored like the others. Nothing here
        /// makes the unsuffixed pair equal the sum of the suffixed ones.
        /// </summary>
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
        /// <summary>
        /// IEPS withholding has only one combined base and amount, with no suffixed breakdown.
        /// </summary>
        public decimal TotalRetencionesBaseIEPS { get; set; }
        public decimal TotalRetencionesIEPS { get; set; }
        /// <summary>
        /// These three traslado figures have a base only, with no Impuesto property, unlike the
        /// IVA8 and IVA16 pairs that follow.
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
        /// The IEPS Exento and 0 entries also carry only a base. Each suffixed IEPS entry after
        /// them has both a Base and an Impuesto property.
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
        /// Local taxes are held as amounts only, with no base.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }
        /// <summary>
        /// Total is set independently and is not checked against the fields above.
        /// </summary>
        public decimal Total { get; set; }
    }
}
