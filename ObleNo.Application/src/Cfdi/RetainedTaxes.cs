/*
 * Loads and queries retained-tax data for the session's selected taxpayer. The UI is expected to
 * call LoadAsync first to get the available years and periods, then QueryAsync with those options
 * to get totals. Drill-down calls then fetch concept rows. Every service call captures the session
 * revision before awaiting the API. Afterwards it rechecks cancellation and access, and treats a
 * changed revision as a cancellation so a stale reply is discarded.
 */
namespace ObleNo.Application.Cfdi;

using ObleNo.Application.Access;
using ObleNo.Contracts;
using System.Linq;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorSAT;

public sealed class RetainedTaxesOptions(IReadOnlyList<oVisorCfdiImpuestosRP> data)
{
  /// <summary>
  /// Ejercicio values of 0 or below are dropped, and the rest are deduplicated and sorted, so 2024,
  /// 0, 2023, 2024 gives [2023, 2024].
  /// </summary>
  public IReadOnlyList<int> Years=>[.. data.Where(x=>x.Ejercicio>0).Select(x=>x.Ejercicio).Distinct().Order()];
  /// <summary>
  /// Only periods 1 to 12 for that year count, and a year with no rows yields an empty list.
  /// </summary>
  public IReadOnlyList<int> Periods(int year)=>[.. data.Where(x=>x.Ejercicio==year&&x.Periodo is>0 and <=12).Select(x=>x.Periodo).Distinct().Order()];
  /// <summary>
  /// Both checks must pass, so a listed year whose chosen period is absent or out of range is still
  /// rejected.
  /// </summary>
  public void Validate(RetainedTaxesFilter filter){if(!Years.Contains(filter.Year)||!Periods(filter.Year).Contains(filter.Period))throw new WorkflowException("Selecciona ejercicio y período disponibles.");}
}
public static class RetainedTaxFields
{
  /// <summary>
  /// Emits one field per tuple, then a trailing "OtrasTasas" field with rate 0 on otherEndpoint.
  /// The suffix forms the names and the label forms the text, so ("1.25%", 0.0125m, "125") gives
  /// "Base ISR 1.25%" with TotalRetencionesBaseISR125 and TotalRetencionesISR125.
  /// </summary>
  private static IReadOnlyList<RetainedTaxField> Rates(string tax,string endpoint,string otherEndpoint,(string label,decimal rate,string suffix)[] rates,string other)=>[.. rates.Select(x=>new RetainedTaxField($"Base {tax} {x.label}",$"TotalRetencionesBase{tax}{x.suffix}",$"TotalRetenciones{tax}{x.suffix}",endpoint,x.rate)),new($"Base {tax} {other}",$"TotalRetencionesBase{tax}OtrasTasas",$"TotalRetenciones{tax}OtrasTasas",otherEndpoint,0)];
  /// <summary>
  /// Eight rates plus the trailing entry give nine ISR fields, and the IVA list below gives six.
  /// </summary>
  public static IReadOnlyList<RetainedTaxField> Isr{get;}=Rates("ISR","CfdiImpuestosrRConceptosTasasRIsr","CfdiImpuestosRConceptosTasasRIsrOtrasTasas",[("1%",0.01m,"1"),("1.25%",0.0125m,"125"),("2.1%",0.021m,"21"),("4%",0.04m,"4"),("5%",0.05m,"5"),("8%",0.08m,"8"),("10%",0.10m,"10"),("35%",0.35m,"35")],"Otras Tasas");
  public static IReadOnlyList<RetainedTaxField> Iva{get;}=Rates("IVA","CfdiImpuestosRConceptosTasasRIva","CfdiImpuestosRConceptosTasasRIvaOtrasTasas",[("4%",0.04m,"4"),("5.3334%",0.053334m,"53334"),("8%",0.08m,"8"),("10.6667%",0.106667m,"106667"),("16%",0.16m,"16")],"Otras Tasas");
}
public sealed class RetainedTaxesService(IRetainedTaxesApiClient api,DesktopSession session)
{
  /// <summary>
  /// The cloud license check runs before the taxpayer check, and the revision is read before any
  /// await so that later comparisons detect a session change made during the call.
  /// </summary>
  private (FiscalParametersRequest Request,long Revision) Context(){LicenseAccessPolicy.RequireCloud(session,"Visor Impuestos · Retenciones");return(new(session.DeviceId,session.SelectedTaxpayer?.Rfc??throw new WorkflowException("Selecciona un contribuyente.")),session.Revision);}
  public async Task<RetainedTaxesOptions> LoadAsync(CancellationToken ct){var c=Context();return new(Check(await api.ParametersAsync(c.Request,ct),c.Revision,ct));}
  /// <summary>
  /// Validation runs before Context, so an unavailable year or period fails without a license check
  /// or API call.
  /// </summary>
  public async Task<RetainedTaxesResult> QueryAsync(RetainedTaxesFilter filter,RetainedTaxesOptions options,CancellationToken ct){options.Validate(filter);var c=Context();return new(Check(await api.QueryAsync(new(c.Request.Mac,c.Request.RfcContribuyente,filter.Year,filter.Period),ct),c.Revision,ct),filter);}
  /// <summary>
  /// These rows bypass Check, so no API status is inspected. Income sources send "I", any other
  /// source sends "P", and the rate and endpoint come from the chosen field.
  /// </summary>
  public async Task<IReadOnlyList<oVisorConceptosImpuestosR>> ConceptsAsync(RetainedTaxesFilter filter,RetainedTaxDetail detail,CancellationToken ct){var c=Context();var rows=await api.ConceptsAsync(new(c.Request.Mac,c.Request.RfcContribuyente,filter.Year,filter.Period,detail.Direction,detail.Field.Rate,detail.Source==IvaIntegrationSource.Income?"I":"P",detail.Regime),detail.Field.Endpoint,ct);ct.ThrowIfCancellationRequested();session.RequireAccess();return c.Revision!=session.Revision?throw new OperationCanceledException(ct):rows;}
  /// <summary>
  /// Sends rate 0, "I" and an empty regime, whatever the filter holds.
  /// </summary>
  public async Task<IReadOnlyList<oVisorConceptosImpuestosRLocales>> LocalConceptsAsync(RetainedTaxesFilter filter,string direction,CancellationToken ct){var c=Context();var rows=await api.LocalConceptsAsync(new(c.Request.Mac,c.Request.RfcContribuyente,filter.Year,filter.Period,direction,0,"I",""),ct);ct.ThrowIfCancellationRequested();session.RequireAccess();return c.Revision!=session.Revision?throw new OperationCanceledException(ct):rows;}
  /// <summary>
  /// Cancellation, access and revision are checked before the reply status. An OK reply with a null
  /// Dato becomes a new T, so callers get an empty object instead of null, and any other status
  /// throws.
  /// </summary>
  private T Check<T>(ApiReply<T> reply,long revision,CancellationToken ct)where T:new(){ct.ThrowIfCancellationRequested();session.RequireAccess();if(revision!=session.Revision)throw new OperationCanceledException(ct);return reply.Exito==APISTATUS.OK?reply.Dato??new():throw new WorkflowException("La API no pudo completar la consulta de retenciones.");}
  public async Task<IReadOnlyList<oVisorConceptosImpuestosR>> PaymentConceptsAsync(RetainedTaxesFilter filter,string direction,string complement,CancellationToken ct){
    // The complement name must match exactly; an unknown name throws here, before Context, so no
    // license check or request happens.
    var endpoint=complement switch{"Arrendamiento en fideicomiso"=>"CfdiRetencionesPagosArrendamientoenfideicomiso","Derivados"=>"CfdiRetencionesPagosDerivados","Dividendos"=>"CfdiRetencionesPagosDividendos","Enajenacion de Acciones"=>"CfdiRetencionesPagosEnajenaciondeAcciones","Fideicomiso no Empresarial"=>"CfdiRetencionesPagosFideicomisonoEmpresarial","Intereses"=>"CfdiRetencionesPagosIntereses","Intereses Hipotecarios"=>"CfdiRetencionesPagosInteresesHipotecarios","Pagos a Extranjeros"=>"CfdiRetencionesPagosPagosaExtranjeros","Planes de Retiro"=>"CfdiRetencionesPagosPlanesdeRetiro","Premios"=>"CfdiRetencionesPagosPremios","Sector Financiero"=>"CfdiRetencionesSectorFinanciero","Plataformas Tecnologicas"=>"CfdiRetencionesPagosPlataformasTecnologicas",_=>throw new WorkflowException("Complemento de retenciones no admitido.")};
    // Like the other detail queries, this result is returned only after the revision and access
    // recheck.
    var c=Context();var rows=await api.PaymentConceptsAsync(new(c.Request.Mac,c.Request.RfcContribuyente,filter.Year,filter.Period,direction,0,"I",""),endpoint,ct);ct.ThrowIfCancellationRequested();session.RequireAccess();return c.Revision!=session.Revision?throw new OperationCanceledException(ct):rows;}
}
/// <summary>
/// Each list from the response falls back to an empty list when null, so consumers need no null
/// checks.
/// </summary>
public sealed class RetainedTaxesResult(lstVisorCfdiImpuestosR data,RetainedTaxesFilter filter)
{
  public RetainedTaxesFilter Filter{get;}=filter;
  public IReadOnlyList<oVisorCfdiImpuestosR> Rows{get;}=data.lstAcumulados??[];
  public IReadOnlyList<olstVisorSATIngresosRDetalle> Incomes{get;}=data.lstVisorSATIngresos??[];public IReadOnlyList<olstVisorSATPagosRDetalle> Payments{get;}=data.lstVisorSATPagos??[];public IReadOnlyList<olstVisorSATNominas> Payroll{get;}=data.lstVisorSATNominas??[];public IReadOnlyList<olstVisorSATRetencionesRDetalle> PaymentInformation{get;}=data.lstRetencionRetencionesPagos??[];
  /// <summary>
  /// A null regime matches every row. For two rows "Impuesto ISR"/"Emitidos" of 100 and 50 this
  /// returns 150, and it returns 0 when nothing matches.
  /// </summary>
  public decimal Value(string concept,string direction,string? regime=null)=>Rows.Where(x=>x.Concepto==concept&&x.TipoConsulta==direction&&(regime is null||x.RegimenFiscal==regime)).Sum(x=>x.Importe);
  /// <summary>
  /// Recomputed on each access. "C2" is the currency format string with two decimals. The payroll
  /// KPI filters Rows by regime alone across all concepts and directions, and the last KPI sums
  /// MontoTotRet from PaymentInformation rather than Rows.
  /// </summary>
  public IReadOnlyList<DashboardKpi> Kpis=>[
    new("ISR retenido emitido",Value("Impuesto ISR","Emitidos"),"C2","danger"),new("ISR retenido recibido",Value("Impuesto ISR","Recibidos"),"C2","warning"),
    new("IVA retenido emitido",Value("Impuesto IVA","Emitidos"),"C2","income"),new("IVA retenido recibido",Value("Impuesto IVA","Recibidos"),"C2","primary"),
    new("IEPS retenido emitido",Value("Impuesto IEPS","Emitidos"),"C2","warning"),new("IEPS retenido recibido",Value("Impuesto IEPS","Recibidos"),"C2","warning"),new("Impuesto local retenido emitido",Value("Impuesto Local","Emitidos"),"C2","success"),
    new("Impuesto local retenido recibido",Value("Impuesto Local","Recibidos"),"C2","success"),new("Nómina retenida",Rows.Where(x=>x.RegimenFiscal=="Suledos y Salarios").Sum(x=>x.Importe),"C2","payroll"),new("Información de pagos",PaymentInformation.Sum(x=>x.MontoTotRet),"C2","success")];
}
