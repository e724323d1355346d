/*
 * Loads the SAT expense catalogs for the selected taxpayer, narrows them by a user filter and
 * sends the narrowed lists as an expense query. LoadAsync wraps the fetched parameters in
 * ExpenseOptions, and QueryAsync calls its Select to build the request body. Both calls read the
 * session revision before awaiting and check it again afterwards, so replies that arrive after the
 * session changed are dropped. Static helpers map one result row to a cancelled-document record or
 * to a preview.
 */
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Contracts;
namespace ObleNo.Application.Cfdi;

public sealed record ExpenseRequest(string Mac,string RfcContribuyente,int Ejercicio,int Periodo,string TipoConsulta,olstVisorSATEgresos lst);
public sealed class ExpenseOptions(olstVisorSATEgresos data)
{
    public IReadOnlyList<oSATMetodoPago> Methods=>data.lstSATMetodoPago??[];public IReadOnlyList<oSATFormaPago>Forms=>data.lstSATFormaPago??[];public IReadOnlyList<oSATusoCFDI>Uses=>data.lstSATusoCFDI??[];public IReadOnlyList<oSATRegimenFiscal>Regimes=>data.lstSATRegimenFiscal??[];
    /// <summary>
    /// Keeps entries of the given direction with a positive year, removes duplicates and sorts
    /// ascending. For example, Emitidos years 2023, 2022, 2023 and 0 give [2022, 2023].
    /// </summary>
    public IReadOnlyList<int> Years(string direction)=>(data.lstEjercicioCFDI??[]).Where(x=>x.Tipo==direction&&x.EjercicioCFDI>0).Select(x=>x.EjercicioCFDI).Distinct().Order().ToArray();
    /// <summary>
    /// Throws unless the direction is Emitidos or Recibidos and the year is one that Years offers.
    /// A null or empty filter list keeps every catalog entry; otherwise only entries whose Filtro
    /// it contains are kept. The RFC list is empty when the RFC is empty or equals the placeholder
    /// text.
    /// </summary>
    public olstVisorSATEgresos Select(ExpenseFilter filter)=>!(filter.Direction is "Emitidos" or "Recibidos")||!Years(filter.Direction).Contains(filter.Year)?throw new WorkflowException("Selecciona tipo de consulta y ejercicio disponibles."):new olstVisorSATEgresos{lstSATMetodoPago=Methods.Where(x=>filter.Methods is not{Count:>0}||filter.Methods.Contains(x.Filtro)).ToList(),lstSATFormaPago=Forms.Where(x=>filter.Forms is not{Count:>0}||filter.Forms.Contains(x.Filtro)).ToList(),lstSATusoCFDI=Uses.Where(x=>filter.Uses is not{Count:>0}||filter.Uses.Contains(x.Filtro)).ToList(),lstSATRegimenFiscal=Regimes.Where(x=>filter.Regimes is not{Count:>0}||filter.Regimes.Contains(x.Filtro)).ToList(),lstVisorEgresosRfc=string.IsNullOrEmpty(filter.Rfc)||filter.Rfc=="Filtrar RFC…"?[]:[new(){Rfc=filter.Rfc}]};
}
public sealed class ExpenseService(IExpenseApiClient api,DesktopSession session)
{
    /// <summary>
    /// Checks access, a Plus, Demo or Cloud licence and a selected taxpayer, then returns the
    /// device id, the RFC and the revision to compare later.
    /// </summary>
    private (FiscalParametersRequest Request,long Revision) Context(){session.RequireAccess();var licence=session.LicenseType;if(licence is not("Plus"or"Demo"or"Cloud"))throw new WorkflowException("Visor SAT Egreso requiere una licencia Plus, Demo o Cloud.");var mac=session.DeviceId;var rfc=session.SelectedTaxpayer?.Rfc??throw new WorkflowException("Selecciona un contribuyente.");return(new(mac,rfc),session.Revision);}
    /// <summary>
    /// Rechecks cancellation and access after the await. A revision mismatch raises
    /// OperationCanceledException, a non-OK status throws, and a null Dato becomes an empty T.
    /// </summary>
    private T Result<T>(ApiReply<T> reply,long revision,CancellationToken ct)where T:new(){ct.ThrowIfCancellationRequested();session.RequireAccess();if(revision!=session.Revision)throw new OperationCanceledException(ct);if(reply.Exito!=APISTATUS.OK)throw new WorkflowException("La API no pudo completar la consulta de egresos.");return reply.Dato??new T();}
    public async Task<ExpenseOptions> LoadAsync(CancellationToken ct){var (request,revision)=Context();var response=await api.ParametersAsync(request,ct);return new(Result(response,revision,ct));}
    /// <summary>
    /// Select runs after Context, so licence errors come first, and filter errors throw before any
    /// API call.
    /// </summary>
    public async Task<ExpenseResult> QueryAsync(ExpenseFilter filter,ExpenseOptions options,CancellationToken ct){var (request,revision)=Context();var expense=new ExpenseRequest(request.Mac,request.RfcContribuyente,filter.Year,filter.Period,filter.Direction,options.Select(filter));var response=await api.QueryAsync(expense,ct);return new(Result(response,revision,ct),filter);}
    public static oVisorCfdiCancelados Document(olstVisorSATEgresosRDetalle row,string direction)=>new(){UUID=row.UUID,RfcEmisor=row.EmisorRFC,NombreEmisor=row.EmisorNombre,RfcReceptor=row.ReceptorRFC,NombreReceptor=row.ReceptorNombre,FechaEmision=row.FechaCFDI,FechaCertificacionSat=row.FechaTimbrado,Ejercicio=row.EjercicioCFDI,Periodo=row.PeriodoCFDI,Dia=row.DiaCFDI,Monto=row.Total,EfectoComprobante=row.TipoDeComprobante,Estatus=row.EstadoComprobante,Tipo=direction};
    public static FiscalDocumentPreview Preview(olstVisorSATEgresosRDetalle row,string direction)=>new(row.UUID,direction,row.TipoDeComprobante,row.EstadoComprobante,row.Serie,row.Folio,row.FechaCFDI,row.FechaTimbrado,row.EmisorRFC,row.EmisorNombre,row.ReceptorRFC,row.ReceptorNombre,row.MetodoDePago,row.FormaDePago,row.Moneda,row.SubTotal,row.Descuento,row.Total,row.ReceptorUsoCFDI,row.EmisorRegimenFiscal,row.ReceptorRegimenFiscal,row.Conceptos);
}
