/*
 * Carries two lists of payment rows: aggregate rows that have only a payment year and period, and
 * detail rows per document and payment. Both are created empty by the constructor, so a result
 * with no rows holds empty lists rather than nulls. The aggregate row repeats the detail row's run
 * of retention and transfer amounts, adds four counters, and has TotalPagado where the detail row
 * has Total. The detail row adds document, issuer, receiver and payment data. Nothing here links
 * an aggregate row to its detail rows or computes any amount; every figure is whatever the filler
 * stores.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class lstVisorSATPagosR
    {
        public List<olstVisorSATPagosRAgrupado> olstVisorSATPagosRAgrupado { get; set; }
        public List<olstVisorSATPagosRDetalle> olstVisorSATPagosRDetalle { get; set; }
        /// <summary>
        /// The setters are public, so the empty lists created here last only until a caller assigns
        /// another list.
        /// </summary>
        public lstVisorSATPagosR()
        {
            olstVisorSATPagosRAgrupado = new List<olstVisorSATPagosRAgrupado>();
            olstVisorSATPagosRDetalle = new List<olstVisorSATPagosRDetalle>();
        }
    }

    /// <summary>
    /// An aggregate row carries no document, RFC or UUID fields, only EjercicioPago and
    /// PeriodoPago. Every amount defaults to 0m, so a period with no figures reads as zero rather
    /// than missing.
    /// </summary>
    public class olstVisorSATPagosRAgrupado
    {
        public int EjercicioPago { get; set; }
        public int PeriodoPago { get; set; }
        /// <summary>
        /// These are four independent counters. The class has no rule tying Cancelados plus
        /// Vigentes to the I-suffixed pair or to any number of detail rows.
        /// </summary>
        public int Cancelados { get; set; }
        public int Vigentes { get; set; }
        public int CanceladosI { get; set; }
        public int VigentesI { get; set; }
        /// <summary>
        /// These are stored separately. SubTotalNeto is not computed as SubTotal minus Descuento,
        /// so SubTotal 100 with Descuento 10 shows SubTotalNeto 90 only if the filler writes 90.
        /// </summary>
        public decimal ImpPagadoSinImpuestos { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotalNeto { get; set; }
        /// <summary>
        /// Through TotalRetencionesIEPS the fields run in base-and-amount pairs per suffix, then an
        /// OtrasTasas pair, then an unsuffixed pair. No property sums the suffixed pairs into the
        /// unsuffixed one, so with TotalRetencionesISR1 at 5, TotalRetencionesISR10 at 3 and
        /// nothing else, TotalRetencionesISR reads 8 only if it was set to 8.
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
        /// The Traslados fields open with three base-only fields, NoObjeto, IVAExento and IVA0,
        /// before the base-and-amount pairs begin.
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
        /// IEPS follows the same layout: two base-only fields, pairs per suffix, an OtrasTasas
        /// pair, a Cuota pair and an unsuffixed pair, none of them derived from the others.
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
        /// Local taxes are kept as two single totals, one transferred and one retained, with no
        /// base fields and no split by rate.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }
        /// <summary>
        /// TotalPagado sits where the detail row has Total; like the other totals it is stored, not
        /// derived.
        /// </summary>
        public decimal TotalPagado { get; set; }
        /// <summary>
        /// The empty constructor adds nothing beyond the type defaults, so all counts and amounts
        /// start at zero.
        /// </summary>
        public olstVisorSATPagosRAgrupado()
        { }

    }

    /// <summary>
    /// A detail row pairs one document's header, issuer and receiver fields with one payment's
    /// fields (EjercicioPago through ImpPagado), the same amount run as the aggregate row, and
    /// Total and validation fields. String properties start as string.Empty, so they read as null
    /// only if a caller assigns null.
    /// </summary>
    public class olstVisorSATPagosRDetalle
    {
        public int Id { get; set; }
        /// <summary>
        /// EjercicioCFDI, PeriodoCFDI and DiaCFDI are integers beside the string FechaCFDI. The
        /// class never parses one into the others, so they agree only if the filler keeps them
        /// consistent.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        /// <summary>
        /// InformacionGlobalAño is an int beside string periodicity and months. Its default of 0
        /// cannot be told apart from an explicit 0.
        /// </summary>
        public int InformacionGlobalAño { get; set; }
        public string UUID { get; set; } = string.Empty;
        public string VersionCFDI { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string FechaCFDI { get; set; } = string.Empty;
        public string InformacionGlobalPeriodicidad { get; set; } = string.Empty;
        public string InformacionGlobalMeses { get; set; } = string.Empty;
        public string Exportacion { get; set; } = string.Empty;
        public string LugarExpedicion { get; set; } = string.Empty;
        public string Confirmacion { get; set; } = string.Empty;
        public string CondicionesDePago { get; set; } = string.Empty;
        public string FormaDePago { get; set; } = string.Empty;
        public string MetodoDePago { get; set; } = string.Empty;
        public string TipoDeComprobante { get; set; } = string.Empty;
        /// <summary>
        /// TipoCambio defaults to 0, not 1, so if the rate is never set, any amount multiplied by
        /// it becomes zero.
        /// </summary>
        public decimal TipoCambio { get; set; }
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
        /// FechaTimbrado, like FechaCFDI, is a string. Sorting or comparing these dates compares
        /// text, which follows date order only for a fixed, zero-padded, year-first format.
        /// </summary>
        public string FechaTimbrado { get; set; } = string.Empty;
        public string EstadoComprobante { get; set; } = string.Empty;
        public string Moneda { get; set; } = string.Empty;
        /// <summary>
        /// The explicit = 0 initializers on these payment date parts match the int default and
        /// change nothing.
        /// </summary>
        public int EjercicioPago { get; set; } = 0;
        public int PeriodoPago { get; set; } = 0;
        public int DiaPago { get; set; } = 0;
        /// <summary>
        /// TipoCambioP, Monto, FormaDePagoP and MonedaP are separate from the document-level
        /// TipoCambio, FormaDePago and Moneda; the class does not reconcile the two sets.
        /// </summary>
        public decimal TipoCambioP { get; set; }
        public decimal Monto { get; set; }
        public string IdDocumento { get; set; } = string.Empty;
        public string FormaDePagoP { get; set; } = string.Empty;
        public string MonedaP { get; set; } = string.Empty;
        public decimal ImpPagado { get; set; }
        /// <summary>
        /// IngresoEjercicioCFDI and IngresoPeriodoCFDI are integers, while IngresoUsoCFDI and
        /// IngresoFechaCFDI further down are strings.
        /// </summary>
        public int IngresoEjercicioCFDI { get; set; }
        public int IngresoPeriodoCFDI { get; set; }
        /// <summary>
        /// ImpPagadoSinImpuestos is stored next to ImpPagado, not derived from it or from the tax
        /// fields below.
        /// </summary>
        public decimal ImpPagadoSinImpuestos { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotalNeto { get; set; }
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
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }
        /// <summary>
        /// Total is stored as given, not computed from SubTotalNeto and the tax fields.
        /// </summary>
        public decimal Total { get; set; }
        /// <summary>
        /// ValidacionImportes and DiferenciaValidacion are plain stored decimals. With Total 100
        /// and ValidacionImportes 99.5, DiferenciaValidacion stays 0 until a caller sets it.
        /// </summary>
        public decimal ValidacionImportes { get; set; }
        public decimal DiferenciaValidacion { get; set; }
        public string ObjetoImpDR { get; set; } = string.Empty;
        public string IngresoUsoCFDI { get; set; } = string.Empty;
        /// <summary>
        /// IngresoFechaCFDI uses "" where its neighbours use string.Empty; both give the same empty
        /// string.
        /// </summary>
        public string IngresoFechaCFDI { get; set; } = "";
        /// <summary>
        /// TipoConsulta and Conceptos are free strings; no values are enforced here.
        /// </summary>
        public string TipoConsulta { get; set; } = string.Empty;
        public string Conceptos { get; set; } = string.Empty;
        /// <summary>
        /// As with the aggregate row, the constructor adds nothing beyond the property
        /// initializers.
        /// </summary>
        public olstVisorSATPagosRDetalle()
        { }
    }
}
