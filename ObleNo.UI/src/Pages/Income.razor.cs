/*
 * Blazor page for browsing a taxpayer's income documents. It first loads year options for the
 * selected taxpayer, then runs a query for the chosen direction, year and period. The result is
 * shown as KPIs and one card per month, and rows can be exported. Every service call gets a fresh
 * cancellation source linked to the component lifetime, so Cancel stops only the latest call. The
 * nullable detail and taxLines fields decide whether a drawer is open and which kind it shows, so
 * a query needs options loaded first.
 */
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Pages;

[Route("/visores/ingresos")]
public class Income : WorkflowComponent
{
 [Inject] private NavigationManager Navigation { get; set; } = null!;
 [Inject] private GridReportService Reports { get; set; } = null!;
 [Inject] private IncomeService Service { get; set; } = null!;
 [Inject] private Application.Access.DesktopSession Session { get; set; } = null!;
 private IncomeOptions options = new(new olstVisorSATIngresos());
 /// <summary>
 /// Empty filter, used until the user edits it and again after every Load.
 /// </summary>
 private IncomeFilter filter = new("", 0, "", null, null, null, null, 0);
 private IncomeResult? result;
 private IReadOnlyList<olstVisorSATIngresosRDetalle>? detail;
 private IReadOnlyList<FiscalAmountLine>? taxLines;
 private IReadOnlyList<IncomeMonth> months = Array.Empty<IncomeMonth>();
 private IReadOnlyList<DashboardKpi> kpis = Array.Empty<DashboardKpi>();
 /// <summary>
 /// Holds the source for the latest request only; NewRequest replaces it and Cancel and Dispose act
 /// on it.
 /// </summary>
 private string detailTitle = ""; CancellationTokenSource? request;
 /// <summary>
 /// Options are loaded only once a taxpayer is selected.
 /// </summary>
 protected override async Task OnInitializedAsync() { if(Session.SelectedTaxpayer is not null)await Load(); }
 /// <summary>
 /// The old source is disposed before the new one is made, and linking to Lifetime.Token also
 /// cancels the request when the component's lifetime ends.
 /// </summary>
 private CancellationToken NewRequest(){request?.Dispose();request=CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);return request.Token;}
 private Task Load()=>RunAsync(async()=>{
  CloseDetail();result=null;
  // Options are reset before the await, so if LoadAsync throws, the page shows empty options
  // rather than ones left over from an earlier taxpayer.
  filter=new("", 0, "", null, null, null, null, 0);options=new(new olstVisorSATIngresos());
  options=await Service.LoadAsync(NewRequest());
  // The notice appears only when neither "Emitidos" nor "Recibidos" has any year.
  if(options.Years("Emitidos").Count==0&&options.Years("Recibidos").Count==0)Notice="No hay ejercicios de ingresos disponibles para este contribuyente.";
 });
 /// <summary>
 /// Filter edits are ignored while a request runs, so the query in flight keeps the filter it
 /// started with.
 /// </summary>
 private void ChangeFilter(IncomeFilter value){if(!Busy)filter=value;}
 private Task Consult()=>RunAsync(async()=>{
  CloseDetail();result=null;
  result=await Service.QueryAsync(filter,options,NewRequest());
  // Period 0 keeps every month; for example, Period 3 keeps only the month whose Number is 3.
  months=result.Filter.Period==0?result.Months:result.Months.Where(x=>x.Number==result.Filter.Period).ToArray();
  // KPIs are computed from the narrowed months, so they total only the shown period.
  kpis=IncomeResult.Kpis(months);
 });
 /// <summary>
 /// The notice is set even when no request is running.
 /// </summary>
 private void Cancel(){request?.Cancel();Notice="Consulta cancelada.";}
 private void CloseDetail(){detail=null;taxLines=null;}
 /// <summary>
 /// Setting detail to an empty list opens the drawer. Single throws if the month is not among the
 /// shown months.
 /// </summary>
 private void BeginDetail(int month,string title){CloseDetail();detail=[];detailTitle=$"{title} · {months.Single(x=>x.Number==month).Name} {result!.Filter.Year}";}
 private void ShowDetail(int month){BeginDetail(month,"Integración de ingresos");detail=result!.Details(month);}
 /// <summary>
 /// detail is left as the empty list from BeginDetail; the render checks taxLines first, so the tax
 /// drawer wins.
 /// </summary>
 private void ShowTaxes(int month){BeginDetail(month,"Impuestos de ingresos");taxLines=IncomeResult.TaxLines(months.Single(x=>x.Number==month));}
 /// <summary>
 /// Uses the direction of the stored result, not the current filter, so rows are resolved the same
 /// way as the query that produced them.
 /// </summary>
 private oVisorCfdiCancelados Document(olstVisorSATIngresosRDetalle row)=>IncomeService.Document(row,result!.Filter.Direction);
 private FiscalDocumentPreview Preview(olstVisorSATIngresosRDetalle row)=>IncomeService.Preview(row,result!.Filter.Direction);
 /// <summary>
 /// Periods 1 to 12 map to es-MX month names, for example 3 gives "marzo".
 /// </summary>
 private static string PeriodLabel(int period)=>period==0?"Todos los periodos":System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(period);
 private Task Export()=>RunAsync(async()=>{
  if(result is null)throw new Application.Access.WorkflowException("Realiza una consulta primero.");
  // Every public property of the row type becomes a column except the three id properties; the
  // file name combines direction and year.
  var path=await Reports.ExportAsync(result.Rows,typeof(olstVisorSATIngresosRDetalle).GetProperties().Where(p=>p.Name is not"Id"and not"CfdiXmlDescargadosID"and not"CfdiID").Select(p=>p.Name).ToArray(),$"Visor SAT Ingreso {result.Filter.Direction} {result.Filter.Year}",NewRequest());
  // A null path is taken as the user cancelling the save.
  Notice=path is null?"Exportación cancelada.":$"Reporte guardado en {path}";
 });
 /// <summary>
 /// F12 queries, Alt with Numpad1 exports, and Escape navigates to the app's base path; any other
 /// key does nothing.
 /// </summary>
 private Task HandleKey(KeyboardEventArgs e){if(e.Key=="F12")return Consult();if(e.AltKey&&e.Code=="Numpad1")return Export();if(e.Key=="Escape")Navigation.NavigateTo("");return Task.CompletedTask;}
 /// <summary>
 /// The request is cancelled before it is disposed, so a running call sees the cancellation.
 /// </summary>
 public override void Dispose(){request?.Cancel();request?.Dispose();base.Dispose();}
 protected override void BuildRenderTree(RenderTreeBuilder builder)
 {
  builder.OpenElement(0,"div");
  builder.AddAttribute(1,"onkeydown",EventCallback.Factory.Create<KeyboardEventArgs>(this,HandleKey));
  builder.OpenComponent<IconPage>(2);
  builder.AddComponentParameter(3,"Title","Visor SAT · Ingreso");
  builder.AddComponentParameter(4,"Description","Ingresos emitidos y recibidos, comprobantes vigentes, cancelados y desglose de impuestos.");
  builder.AddAttribute(5,"ChildContent",(RenderFragment)(page=>{
   page.OpenComponent<SessionGate>(0);
   page.AddAttribute(1,"ChildContent",(RenderFragment)PageContent);
   page.CloseComponent();
  }));
  builder.CloseComponent();
  // No drawer is rendered while detail is null; a tax list selects the amount breakdown, otherwise
  // the document explorer is shown.
  if(detail is { } rows)
  {
   if(taxLines is { } taxes)
   {
    builder.OpenComponent<IconDrawer>(6);
    builder.AddComponentParameter(7,"Title",detailTitle);
    builder.AddComponentParameter(8,"Closed",EventCallback.Factory.Create(this,CloseDetail));
    builder.AddAttribute(9,"ChildContent",(RenderFragment)(drawer=>{
     drawer.OpenComponent<FiscalAmountBreakdown>(0);
     drawer.AddComponentParameter(1,"Items",taxes);
     drawer.AddComponentParameter(2,"Title",detailTitle);
     drawer.CloseComponent();
    }));
    builder.CloseComponent();
   }
   else
   {
    builder.OpenComponent<FiscalDocumentExplorerDrawer<olstVisorSATIngresosRDetalle>>(10);
    builder.AddComponentParameter(11,"Items",rows);
    builder.AddComponentParameter(12,"Title",detailTitle);
    // The explorer gets Document and Preview as delegates, so each row is resolved with the stored
    // query's direction.
    builder.AddComponentParameter(13,"Document",new Func<olstVisorSATIngresosRDetalle,oVisorCfdiCancelados>(Document));
    builder.AddComponentParameter(14,"Preview",new Func<olstVisorSATIngresosRDetalle,FiscalDocumentPreview>(Preview));
    builder.AddComponentParameter(15,"Closed",EventCallback.Factory.Create(this,CloseDetail));
    builder.CloseComponent();
   }
  }
  builder.CloseElement();
 }
 private void PageContent(RenderTreeBuilder b)
 {
  b.OpenComponent<WorkflowFeedback>(0);
  b.AddComponentParameter(1,"Error",Error);
  b.AddComponentParameter(2,"Notice",Notice);
  b.AddComponentParameter(3,"Busy",Busy);
  b.CloseComponent();
  b.OpenComponent<IncomeFilters>(4);
  b.AddComponentParameter(5,"Options",options);
  b.AddComponentParameter(6,"Filter",filter);
  b.AddComponentParameter(7,"Busy",Busy);
  b.AddComponentParameter(8,"Changed",EventCallback.Factory.Create<IncomeFilter>(this,ChangeFilter));
  b.AddComponentParameter(9,"Consult",EventCallback.Factory.Create(this,Consult));
  b.CloseComponent();
  b.OpenElement(10,"div");
  b.AddAttribute(11,"class","status-actions");
  b.OpenComponent<IconButton>(12);
  b.AddComponentParameter(13,"Disabled",Busy);
  b.AddComponentParameter(14,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,Load));
  b.AddAttribute(15,"ChildContent",(RenderFragment)(c=>c.AddMarkupContent(0,"Actualizar parámetros")));
  b.CloseComponent();
  // The cancel button exists only while a request is running.
  if(Busy)
  {
   b.OpenComponent<IconButton>(16);
   b.AddComponentParameter(17,"Variant","danger");
   b.AddComponentParameter(18,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,Cancel));
   b.AddAttribute(19,"ChildContent",(RenderFragment)(c=>c.AddContent(0,"Cancelar consulta")));
   b.CloseComponent();
  }
  b.CloseElement();
  // When a result exists, the hint below is skipped.
  if(result is { } data){Results(b,data);return;}
  // The hint is also hidden while busy, so it doesn't show during the first query.
  if(!Busy)b.AddMarkupContent(20,"<p class=\"grid-empty\">Selecciona tipo de consulta y ejercicio, ajusta los filtros y pulsa Consultar.</p>");
 }
 private void Results(RenderTreeBuilder b,IncomeResult data)
 {
  b.OpenElement(0,"div");
  b.AddAttribute(1,"class","ppd-result-heading");
  b.OpenElement(2,"p");
  b.AddContent(3,data.Filter.Direction);
  b.AddMarkupContent(4," · ");
  b.AddContent(5,data.Filter.Year);
  b.AddMarkupContent(6," · ");
  b.AddContent(7,PeriodLabel(data.Filter.Period));
  b.AddContent(8," ");
  b.AddMarkupContent(9,"<span class=\"muted\">· Resultados de la última consulta</span>");
  b.CloseElement();
  b.OpenComponent<IconButton>(10);
  // Export is disabled while busy or when the query returned no rows.
  b.AddComponentParameter(11,"Disabled",Busy||data.Rows.Count==0);
  b.AddComponentParameter(12,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,Export));
  // The label follows the queried period, not the current filter.
  b.AddAttribute(13,"ChildContent",(RenderFragment)(c=>c.AddContent(0,data.Filter.Period==0?"Exportar ejercicio":"Exportar periodo")));
  b.CloseComponent();
  b.CloseElement();
  b.OpenComponent<DashboardKpis>(14);
  b.AddComponentParameter(15,"Items",kpis);
  b.CloseComponent();
  b.OpenElement(16,"div");
  b.AddAttribute(17,"class","income-months");
  foreach(var month in months)
  {
   b.OpenComponent<IncomeMonthCard>(18);
   b.AddComponentParameter(19,"Month",month);
   b.AddComponentParameter(20,"Detail",EventCallback.Factory.Create<int>(this,ShowDetail));
   b.AddComponentParameter(21,"Taxes",EventCallback.Factory.Create<int>(this,ShowTaxes));
   // Each card is keyed by its month number, so cards keep their identity when the list is
   // narrowed or replaced.
   b.SetKey(month.Number);
   b.CloseComponent();
  }
  b.CloseElement();
 }
}
