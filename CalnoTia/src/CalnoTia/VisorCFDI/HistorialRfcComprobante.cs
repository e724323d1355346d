/*
 * Holds one flattened CFDI row. It carries date parts, exchange rates, payment data, amounts,
 * per-rate withheld and transferred tax buckets with their totals, and strings for issuer,
 * receiver and status. The class has no logic: every number starts at 0, every string starts empty
 * and FechaTimbrado starts at DateTime.MinValue, so an unfilled row has no null members. Totals
 * such as TotalRetencionesISR or Total sit beside their parts, and nothing here checks that they
 * add up.
 */
using System;

namespace CalnoTia.VisorCFDI;

public class HistorialRfcComprobante
{
    /// <summary>
    /// The voucher date is held as separate year, period and day integers and also as the FechaCFDI
    /// string. Nothing here keeps the integers and the string in step.
    /// </summary>
    public int EjercicioCFDI { get; set; }
    public int PeriodoCFDI { get; set; }
    public int DiaCFDI { get; set; }
    /// <summary>
    /// InformacionGlobalAño is an integer while the matching periodicity and months are strings. A
    /// row without global information keeps 0 and empty strings.
    /// </summary>
    public int InformacionGlobalAño { get; set; }
    /// <summary>
    /// TipoCambio belongs to the voucher fields and TipoCambioP to the payment fields. Both read 0
    /// on a row where they were never set, so callers must not use them as divisors without a
    /// check.
    /// </summary>
    public decimal TipoCambio { get; set; }
    /// <summary>
    /// EjercicioPago, PeriodoPago and DiaPago split a payment date the same way the CFDI date is
    /// split; they stay 0 on rows with no payment data.
    /// </summary>
    public int EjercicioPago { get; set; }
    public int PeriodoPago { get; set; }
    public int DiaPago { get; set; }
    public decimal TipoCambioP { get; set; }
    /// <summary>
    /// Monto and ImpPagado are plain decimals with no link to SubTotal or Total in this class.
    /// </summary>
    public decimal Monto { get; set; }
    public decimal ImpPagado { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Descuento { get; set; }
    /// <summary>
    /// SubTotalNeto is stored, not computed. For SubTotal 1000 and Descuento 100, a loader has to
    /// set 900 itself, because nothing here subtracts.
    /// </summary>
    public decimal SubTotalNeto { get; set; }
    /// <summary>
    /// ISR withholdings come as base/amount pairs per rate bucket, then an OtrasTasas pair and an
    /// unsuffixed overall pair. An empty bucket keeps both fields at 0, the same as a bucket that
    /// summed to zero.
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
    /// IVA withholdings follow the same pattern: per-rate pairs, an OtrasTasas pair and an overall
    /// pair.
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
    /// <summary>
    /// IEPS withholding has only an overall pair, with no per-rate buckets.
    /// </summary>
    public decimal TotalRetencionesBaseIEPS { get; set; }
    public decimal TotalRetencionesIEPS { get; set; }
    /// <summary>
    /// The no-object, exempt and zero buckets keep only a transferred base, with no matching tax
    /// field.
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
    /// <summary>
    /// The overall IVA base and tax pair is stored next to the per-rate pairs above rather than
    /// derived from them.
    /// </summary>
    public decimal TotalTrasladosBaseIVA { get; set; }
    public decimal TotalTrasladosImpuestoIVA { get; set; }
    /// <summary>
    /// IEPS transfers repeat the pattern. They have base-only exempt and zero buckets, then
    /// per-rate pairs, an OtrasTasas pair, a Cuota pair and an overall pair.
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
    /// Total and DiferenciaValidacion are independent decimals; nothing here recomputes the
    /// difference when Total or its parts change.
    /// </summary>
    public decimal Total { get; set; }
    public decimal DiferenciaValidacion { get; set; }
    /// <summary>
    /// String members default to empty, so concatenation or comparison on an unfilled row meets an
    /// empty string instead of null.
    /// </summary>
    public string Origen { get; set; } = string.Empty;
    public string Vinculo { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string RiesgoFiscal { get; set; } = string.Empty;
    public string UUID { get; set; } = string.Empty;
    public string VersionCFDI { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    /// <summary>
    /// FechaCFDI is text while FechaTimbrado is a DateTime, and this class does not tie their
    /// values together.
    /// </summary>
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
    /// The type is not nullable, so a check for a missing stamping time must compare against
    /// DateTime.MinValue rather than null.
    /// </summary>
    public DateTime FechaTimbrado { get; set; } = DateTime.MinValue;
    public string EstadoComprobante { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    /// <summary>
    /// IdDocumento, FormaDePagoP, MonedaP and ObjetoImpDR stay empty on rows that carry no payment
    /// data.
    /// </summary>
    public string IdDocumento { get; set; } = string.Empty;
    public string FormaDePagoP { get; set; } = string.Empty;
    public string MonedaP { get; set; } = string.Empty;
    public string ObjetoImpDR { get; set; } = string.Empty;
    public string ValidacionImportes { get; set; } = string.Empty;
    /// <summary>
    /// Conceptos is a single string rather than a collection, so whatever line-item data a row
    /// carries is held as one piece of text.
    /// </summary>
    public string Conceptos { get; set; } = string.Empty;
}
