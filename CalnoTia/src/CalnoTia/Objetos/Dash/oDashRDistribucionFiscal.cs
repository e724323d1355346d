/*
 * Holds one row of tax amounts keyed by a Tipo string and an integer Periodo. The ten amounts come
 * in two sets with the same names, and the second set carries the suffix SinRiesgoF. Both sets
 * start at zero. Nothing in the class ties one set to the other, so whoever fills the row decides
 * what each set holds.
 */
namespace CalnoTia.Objetos.Dash;

public class oDashRDistribucionFiscal
{
    public string Tipo { get; set; } = string.Empty;
    public int Periodo { get; set; }
    public decimal IvaT { get; set; }
    public decimal IepsT { get; set; }
    public decimal LocalesT { get; set; }
    public decimal IvaR { get; set; }
    public decimal IepsR { get; set; }
    public decimal IsrR { get; set; }
    public decimal LocalesR { get; set; }
    public decimal NominaR { get; set; }
    public decimal IvaRetPag { get; set; }
    public decimal IsrRetPag { get; set; }
    public decimal IvaTSinRiesgoF { get; set; }
    public decimal IepsTSinRiesgoF { get; set; }
    public decimal LocalesTSinRiesgoF { get; set; }
    public decimal IvaRSinRiesgoF { get; set; }
    public decimal IepsRSinRiesgoF { get; set; }
    public decimal IsrRSinRiesgoF { get; set; }
    public decimal LocalesRSinRiesgoF { get; set; }
    public decimal NominaRSinRiesgoF { get; set; }
    public decimal IvaRetPagSinRiesgoF { get; set; }
    public decimal IsrRetPagSinRiesgoF { get; set; }
}
