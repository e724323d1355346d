/*
 * Builds a fixed catalogue of IEPS fields once, when the class is first used, and exposes it
 * through All. Each field pairs a display label with a property name, an endpoint name and a
 * decimal rate. The list holds the exempt and zero-rate bases first, then a base and tax pair for
 * each rate in ascending order, then the "otras tasas" and "cuotas" pairs, for 28 entries in all.
 */
namespace ObleNo.Application.Cfdi;

public sealed record IepsField(string Label,string Property,string Endpoint,decimal Rate=0m);
public sealed record IepsDetailRequest(IvaIntegrationSource Source,IvaDetailKind Kind,IepsField Field);
public static class IepsFields
{
  private const string RateEndpoint="CfdiImpuestosTRConceptosTasasTIeps";
  private static IReadOnlyList<IepsField> Create()
  {
    var rates=new List<IepsField>{new("Base IEPS exento","TotalTrasladosBaseIEPSExento","CfdiImpuestosTRConceptosTasasTIepsExento"),new("Base IEPS 0%","TotalTrasladosBaseIEPS0","CfdiImpuestosTRConceptosTasasTIepsCero")};
    // Each tuple adds two entries that share RateEndpoint. The integer only forms the text and the
    // decimal becomes Rate, so (160, 1.60m) gives "Base IEPS 160%" as TotalTrasladosBaseIEPS160
    // and "Impuesto IEPS 160%", both with rate 1.60.
    foreach(var value in new(int Rate,decimal Value)[]{(3,.03m),(6,.06m),(7,.07m),(8,.08m),(9,.09m),(25,.25m),(27,.27m),(30,.30m),(50,.50m),(53,.53m),(160,1.60m)})
    {rates.Add(new($"Base IEPS {value.Rate}%",$"TotalTrasladosBaseIEPS{value.Rate}",RateEndpoint,value.Value));rates.Add(new($"Impuesto IEPS {value.Rate}%",$"TotalTrasladosImpuestoIEPS{value.Rate}",RateEndpoint,value.Value));}
    // These four entries and the two before the loop keep the default Rate of 0 and have their own
    // endpoints.
    rates.Add(new("Base IEPS otras tasas","TotalTrasladosBaseIEPSOtrasTasas","CfdiImpuestosTRConceptosTasasTIepsOtrasTasas"));
    rates.Add(new("Impuesto IEPS otras tasas","TotalTrasladosImpuestoIEPSOtrasTasas","CfdiImpuestosTRConceptosTasasTIepsOtrasTasas"));
    rates.Add(new("Base IEPS cuotas","TotalTrasladosBaseIEPSCuota","CfdiImpuestosTRConceptosTasasTIepsCuotas"));
    rates.Add(new("Impuesto IEPS cuotas","TotalTrasladosImpuestoIEPSCuota","CfdiImpuestosTRConceptosTasasTIepsCuotas"));
    return rates;
  }
  public static IReadOnlyList<IepsField> All{get;}=Create();
}
