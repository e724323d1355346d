/*
 * Holds one row of summed figures for the list held by lstVisorSATIngresosR: two integer counts,
 * Cancelados and Vigentes, plus decimal totals for subtotals, withheld taxes (Retenciones),
 * transferred taxes (Traslados), local taxes and the grand total. The class only carries values.
 * Every amount property matches olstVisorSATEgresosRAgrupado and the detail class by name and
 * type, so one set of summing code can fill either grouped class by name.
 */
namespace CalnoTia.Objetos.VisorSAT
{
    /// <summary>
    /// All properties are public auto-properties without initializers, so a fresh row has every
    /// count and amount at zero.
    /// </summary>
    public class olstVisorSATInresosRAgrupado
    {
        /// <summary>
        /// These year and period ints are stored without a range check, so invalid values pass
        /// through unchanged.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        /// <summary>
        /// The two counts are independent of the amounts. Nothing here says whether the amounts
        /// include the documents counted in Cancelados.
        /// </summary>
        public int Cancelados { get; set; }
        public int Vigentes { get; set; }
        /// <summary>
        /// SubTotalNeto is not computed from SubTotal and Descuento. For example, 2000 and 250
        /// leave it at 0 unless 1750 is assigned.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotalNeto { get; set; }
        /// <summary>
        /// Each withholding figure pairs a Base property with its withheld amount, told apart by
        /// suffix. Decimal sums stay exact to the cent, where double could drift.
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
        /// The OtrasTasas pair and the unsuffixed pair are independent setters, and nothing here
        /// ties the unsuffixed pair to the sum of the others.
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
        /// IEPS withholding is kept as one combined base and amount only.
        /// </summary>
        public decimal TotalRetencionesBaseIEPS { get; set; }
        public decimal TotalRetencionesIEPS { get; set; }
        /// <summary>
        /// These entries hold a base only, with no Impuesto counterpart.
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
        /// The Exento and 0 IEPS entries carry only a base, while every suffixed IEPS entry after
        /// them has a Base and an Impuesto.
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
        /// <summary>
        /// The Cuota pair is a bucket separate from both the suffixed pairs and OtrasTasas.
        /// </summary>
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
        /// Total is assigned on its own and never checked against the fields above.
        /// </summary>
        public decimal Total { get; set; }
    }
}
