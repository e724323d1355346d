/*
 * Drives the transferred-taxes viewer. TransferredTaxesService reads the device and taxpayer from
 * the desktop session and calls the API client. It returns a result only if the session revision
 * it captured before the call is unchanged afterward. LoadAsync produces TransferredTaxesOptions,
 * whose available years and periods gate QueryAsync. The concept methods fetch per-field detail
 * rows, and the IVA fields come from the static IvaIntegrationFields table, which maps each field
 * to an endpoint name and a rate.
 */
using CalnoTia.Objetos.VisorImpuestos;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Endpoint is passed to the client as the route name, and Rate is sent as the request rate,
/// defaulting to 0.
/// </summary>
public sealed record IvaIntegrationField(string Label,string Property,string Endpoint,decimal Rate=0);
public sealed record IvaDetailRequest(IvaIntegrationSource Source,IvaDetailKind Kind,IvaIntegrationField Field);
public static class IvaIntegrationFields
{
 /// <summary>
 /// Only the 8% and 16% entries have a nonzero rate. They share one endpoint and are told apart by
 /// rate, so the Base and Impuesto entries for the same rate build identical requests. Every other
 /// entry has its own endpoint and rate 0.
 /// </summary>
 public static IReadOnlyList<IvaIntegrationField> All { get; } = new[]
 {
  new IvaIntegrationField("Base no objeto", "TotalTrasladosBaseNoObjeto", "CfdiImpuestosTRConceptosTasasTIvaNoObjeto"),
  new IvaIntegrationField("Base exento", "TotalTrasladosBaseIVAExento", "CfdiImpuestosTRConceptosTasasTIvaExento"),
  new IvaIntegrationField("Base IVA 0%", "TotalTrasladosBaseIVA0", "CfdiImpuestosTRConceptosTasasTIvaCero"),
  new IvaIntegrationField("Base IVA 8%", "TotalTrasladosBaseIVA8", "CfdiImpuestosTRConceptosTasasTIva", 0.08m),
  new IvaIntegrationField("Impuesto IVA 8%", "TotalTrasladosImpuestoIVA8", "CfdiImpuestosTRConceptosTasasTIva", 0.08m),
  new IvaIntegrationField("Base IVA 16%", "TotalTrasladosBaseIVA16", "CfdiImpuestosTRConceptosTasasTIva", 0.16m),
  new IvaIntegrationField("Impuesto IVA 16%", "TotalTrasladosImpuestoIVA16", "CfdiImpuestosTRConceptosTasasTIva", 0.16m),
  new IvaIntegrationField("Base IVA otras tasas", "TotalTrasladosBaseIVAOtrasTasas", "CfdiImpuestosTRConceptosTasasTIvaOtrasTasas"),
  new IvaIntegrationField("Impuesto IVA otras tasas", "TotalTrasladosImpuestoIVAOtrasTasas", "CfdiImpuestosTRConceptosTasasTIvaOtrasTasas")
 };
}
public sealed class TransferredTaxesOptions
{
 private IReadOnlyList<oVisorCfdiImpuestosTP> data;
 public TransferredTaxesOptions(IReadOnlyList<oVisorCfdiImpuestosTP> data){this.data=data;}
 /// <summary>
 /// Recomputed on every read, it drops zero and negative years and sorts ascending.
 /// </summary>
 public IReadOnlyList<int> Years=>data.Where(x=>x.Ejercicio>0).Select(x=>x.Ejercicio).Distinct().Order().ToArray();
 /// <summary>
 /// Keeps only periods 1 to 12 for the given year, and a year absent from the data yields an empty
 /// list.
 /// </summary>
 public IReadOnlyList<int> Periods(int year)=>data.Where(x=>x.Ejercicio==year&&x.Periodo is>0 and <=12).Select(x=>x.Periodo).Distinct().Order().ToArray();
 /// <summary>
 /// Example: if the data has year 2023 with periods 1 and 2 only, a filter of 2023 and period 3
 /// throws.
 /// </summary>
 public void Validate(TransferredTaxesFilter filter){if(!Years.Contains(filter.Year) || !Periods(filter.Year).Contains(filter.Period)) throw new WorkflowException("Selecciona ejercicio y período disponibles.");}
}
public sealed class TransferredTaxesService
{
 private ITransferredTaxesApiClient api;private DesktopSession session;
 public TransferredTaxesService(ITransferredTaxesApiClient api,DesktopSession session){this.api=api;this.session=session;}
 /// <summary>
 /// Throws if the cloud license check fails or no taxpayer is selected. The revision is captured
 /// before any await so later comparisons can detect that the session changed during the call.
 /// </summary>
 private (FiscalParametersRequest Parameters,long Revision) Context(){LicenseAccessPolicy.RequireCloud(session,"Visor Impuestos · Traslados");string mac=session.DeviceId,rfc=session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente.");return(new(mac,rfc),session.Revision);}
 /// <summary>
 /// A null Dato becomes an empty list, so the options never hold null.
 /// </summary>
 public async Task<TransferredTaxesOptions> LoadAsync(CancellationToken ct){var ctx=Context();var r=await api.ParametersAsync(ctx.Parameters,ct);Check(r,ctx.Revision,ct);return new(r.Dato ?? []);}
 /// <summary>
 /// Validate runs before Context, so an unavailable year or period fails without any API call.
 /// </summary>
 public async Task<TransferredTaxesResult> QueryAsync(TransferredTaxesFilter filter,TransferredTaxesOptions options,CancellationToken ct){options.Validate(filter);var ctx=Context();var reply=await api.QueryAsync(new(ctx.Parameters.Mac,ctx.Parameters.RfcContribuyente,filter.Year,filter.Period),ct);return new(Check(reply,ctx.Revision,ct),filter);}
 /// <summary>
 /// Source is fixed to "I". Unlike Check, this path tests only cancellation, access and revision,
 /// not the reply status.
 /// </summary>
 public async Task<IReadOnlyList<oVisorConceptosImpuestosT>> IvaConceptsAsync(TransferredTaxesFilter filter,string direction,decimal rate,CancellationToken ct){var ctx=Context();var result=await api.IvaConceptsAsync(new(ctx.Parameters.Mac,ctx.Parameters.RfcContribuyente,filter.Year,filter.Period,direction,rate,"I"),ct);ct.ThrowIfCancellationRequested();session.RequireAccess();if(ctx.Revision!=session.Revision)throw new OperationCanceledException(ct);return result;}
 public async Task<IReadOnlyList<oVisorConceptosImpuestosT>> IvaFieldConceptsAsync(TransferredTaxesFilter filter,string direction,IvaDetailRequest detail,CancellationToken ct)
 {
  // Contains uses record value equality, so a different instance with the same four values is
  // accepted.
  if(detail.Kind!=IvaDetailKind.Concepts || !IvaIntegrationFields.All.Contains(detail.Field)) throw new WorkflowException("Selecciona un campo IVA válido.");
  var ctx=Context();
  // Any source other than Income is sent as "P".
  var request=new TransferredTaxesConceptRequest(ctx.Parameters.Mac,ctx.Parameters.RfcContribuyente,filter.Year,filter.Period,direction,detail.Field.Rate,detail.Source==IvaIntegrationSource.Income?"I":"P");
  var result=await api.IvaFieldConceptsAsync(request,detail.Field.Endpoint,ct);
  ct.ThrowIfCancellationRequested();session.RequireAccess();
  if(ctx.Revision!=session.Revision)throw new OperationCanceledException(ct);
  return result;
 }
 public async Task<IReadOnlyList<oVisorConceptosImpuestosT>> IepsFieldConceptsAsync(TransferredTaxesFilter filter,string direction,IepsDetailRequest detail,CancellationToken ct)
 {
  // Uses the same gate as the IVA method, with IvaDetailKind, but checks membership in
  // IepsFields.All.
  if(detail.Kind!=IvaDetailKind.Concepts || !IepsFields.All.Contains(detail.Field)) throw new WorkflowException("Selecciona un campo IEPS válido.");
  var ctx=Context();
  var request=new TransferredTaxesConceptRequest(ctx.Parameters.Mac,ctx.Parameters.RfcContribuyente,filter.Year,filter.Period,direction,detail.Field.Rate,detail.Source==IvaIntegrationSource.Income?"I":"P");
  var result=await api.IepsFieldConceptsAsync(request,detail.Field.Endpoint,ct);
  ct.ThrowIfCancellationRequested();session.RequireAccess();
  if(ctx.Revision!=session.Revision)throw new OperationCanceledException(ct);
  return result;
 }
 /// <summary>
 /// Rate 0 and source "I" are fixed for local-tax concepts.
 /// </summary>
 public async Task<IReadOnlyList<oVisorConceptosImpuestosTLocales>> LocalConceptsAsync(TransferredTaxesFilter filter,string direction,CancellationToken ct){var ctx=Context();var result=await api.LocalConceptsAsync(new(ctx.Parameters.Mac,ctx.Parameters.RfcContribuyente,filter.Year,filter.Period,direction,0m,"I"),ct);ct.ThrowIfCancellationRequested();session.RequireAccess();if(ctx.Revision!=session.Revision)throw new OperationCanceledException(ct);return result;}
 /// <summary>
 /// Checks run in order: cancellation, access, then revision. A stale revision is raised as
 /// OperationCanceledException, so callers drop it like a cancellation. The status is checked last,
 /// and a null Dato becomes new T().
 /// </summary>
 private T Check<T>(ApiReply<T> reply,long revision,CancellationToken ct) where T:new(){ct.ThrowIfCancellationRequested();session.RequireAccess();if(revision!=session.Revision)throw new OperationCanceledException(ct);if(reply.Exito is not APISTATUS.OK)throw new WorkflowException("La API no pudo completar la consulta de impuestos trasladados.");return reply.Dato ?? new T();}
}
