/*
 * Runs the income viewer's two API calls: loading filter options, then querying CFDI. It also maps
 * result rows into other document shapes. Each call reads the session revision before awaiting.
 * Result then rejects the reply as a cancellation if the revision changed meanwhile, so data from
 * an old context is never returned.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Access;
using ObleNo.Contracts;
namespace ObleNo.Application.Cfdi;
public sealed class IncomeService {
 private readonly IIncomeApiClient api; private readonly Access.DesktopSession session;
 public IncomeService(IIncomeApiClient api,Access.DesktopSession session){this.api=api;this.session=session;}
 /// <summary>
 /// Checks access, then a Plus, Demo or Cloud license, then a selected taxpayer, in that order. The
 /// revision is captured before any await.
 /// </summary>
 private (FiscalParametersRequest Request,long Revision) Context(){session.RequireAccess(); if(session.LicenseType is not("Plus"or"Demo"or"Cloud"))throw new WorkflowException("Visor SAT Ingreso requiere una licencia Plus, Demo o Cloud.");return(new(session.DeviceId,session.SelectedTaxpayer?.Rfc??throw new WorkflowException("Selecciona un contribuyente.")),session.Revision);}
 /// <summary>
 /// Checks run in this order: cancellation, access, stale revision, then API status. A missing
 /// payload becomes a new T.
 /// </summary>
 private T Result<T>(ApiReply<T> reply,long revision,CancellationToken ct) where T:new(){ct.ThrowIfCancellationRequested();session.RequireAccess();if(revision!=session.Revision)throw new OperationCanceledException(ct);if(reply.Exito!=APISTATUS.OK)throw new WorkflowException("La API no pudo completar la consulta de ingresos.");return reply.Dato??new();}
 public async Task<IncomeOptions> LoadAsync(CancellationToken ct){var c=Context();var r=await api.ParametersAsync(c.Request,ct);return new(Result(r,c.Revision,ct));}
 /// <summary>
 /// options.Select validates direction and year and throws before any API call is made.
 /// </summary>
 public async Task<IncomeResult> QueryAsync(IncomeFilter filter,IncomeOptions options,CancellationToken ct){var c=Context();var request=new IncomeRequest(c.Request.Mac,c.Request.RfcContribuyente,filter.Year,filter.Period,filter.Direction,options.Select(filter));var r=await api.QueryAsync(request,ct);return new(Result(r,c.Revision,ct),filter);}
 /// <summary>
 /// Copies the caller's direction into Tipo.
 /// </summary>
 public static CalnoTia.VisorCFDI.oVisorCfdiCancelados Document(olstVisorSATIngresosRDetalle row,string direction)=>new(){UUID=row.UUID,RfcEmisor=row.EmisorRFC,NombreEmisor=row.EmisorNombre,RfcReceptor=row.ReceptorRFC,NombreReceptor=row.ReceptorNombre,FechaEmision=row.FechaCFDI,FechaCertificacionSat=row.FechaTimbrado,Ejercicio=row.EjercicioCFDI,Periodo=row.PeriodoCFDI,Dia=row.DiaCFDI,Monto=row.Total,EfectoComprobante=row.TipoDeComprobante,Estatus=row.EstadoComprobante,Tipo=direction};
 public static FiscalDocumentPreview Preview(olstVisorSATIngresosRDetalle row,string direction)=>new(row.UUID,direction,row.TipoDeComprobante,row.EstadoComprobante,row.Serie,row.Folio,row.FechaCFDI,row.FechaTimbrado,row.EmisorRFC,row.EmisorNombre,row.ReceptorRFC,row.ReceptorNombre,row.MetodoDePago,row.FormaDePago,row.Moneda,row.SubTotal,row.Descuento,row.Total,row.ReceptorUsoCFDI,row.EmisorRegimenFiscal,row.ReceptorRegimenFiscal,row.Conceptos);
}
