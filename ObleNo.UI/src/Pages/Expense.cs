/*
 * Loads expense options for the selected taxpayer, runs a filtered expense query, and shows
 * monthly KPIs, per-month detail rows or tax lines, with export of the result rows. Options load
 * on init only when a taxpayer is selected, and the query uses both the filter and those options.
 * Each async action runs through RunAsync and takes a fresh token from NewRequest, so Cancel and
 * Dispose act on the latest request.
 */
namespace ObleNo.UI.Pages;

using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

public partial class Expense : WorkflowComponent
{
  [Inject] NavigationManager Navigation { get; set; } = default!;
  [Inject] GridReportService Reports { get; set; } = default!;
  [Inject] ExpenseService Service { get; set; } = default!;
  [Inject] DesktopSession Session { get; set; } = default!;
  ExpenseOptions options = new(new olstVisorSATEgresos());
  ExpenseFilter filter = new("", 0, "", null, null, null, null, 0);
  ExpenseResult? result;
  IReadOnlyList<ExpenseMonth> months = [];
  IReadOnlyList<DashboardKpi> kpis = [];
  IReadOnlyList<olstVisorSATEgresosRDetalle>? detail;
  IReadOnlyList<FiscalAmountLine>? taxLines;
  string detailTitle = "";
  CancellationTokenSource? request;

  protected override async Task OnInitializedAsync()
  {
    if (Session.SelectedTaxpayer is not null) await Load();
  }

  /// <summary>
  /// Disposes the previous source and links a new one to Lifetime.Token, so the request stops on
  /// either an explicit Cancel or component teardown.
  /// </summary>
  CancellationToken NewRequest()
  {
    request?.Dispose();
    request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
    return request.Token;
  }
  Task Load() => RunAsync(async () =>
  {
    CloseDetail();
    result = null;
    filter = new ExpenseFilter("", 0, "", null, null, null, null, 0);
    options = new(new olstVisorSATEgresos());
    options = await Service.LoadAsync(NewRequest());
    // The notice appears only when neither the "Emitidos" nor the "Recibidos" direction has any
    // year.
    if (options.Years("Emitidos").Count == 0 && options.Years("Recibidos").Count == 0)
      Notice = "No hay ejercicios de egresos disponibles para este contribuyente.";
  });
  /// <summary>
  /// Filter edits are ignored while Busy, so the filter stays fixed during a running query.
  /// </summary>
  void ChangeFilter(ExpenseFilter value) { if (!Busy) filter = value; }
  Task Consult() => RunAsync(async () =>
  {
    CloseDetail();
    result = null;
    result = await Service.QueryAsync(filter, options, NewRequest());
    // Period 0 keeps every month; otherwise only the month whose Number equals Period is kept,
    // e.g. Period 3 keeps month 3, and the KPIs are computed from that subset.
    months = result.Filter.Period == 0
     ? result.Months : [.. result.Months.Where(x => x.Number == result.Filter.Period)];
    kpis = ExpenseResult.Kpis(months);
  });
  void Cancel() { request?.Cancel(); Notice = "Consulta cancelada."; }
  void CloseDetail()
  {
    detail = null;
    taxLines = null;
  }
  /// <summary>
  /// Single throws unless exactly one shown month has this number, so only months left by the
  /// period filter can be opened.
  /// </summary>
  void BeginDetail(int month, string title)
  {
    CloseDetail();
    detail = [];
    detailTitle = $"{title} · {months.Single(x => x.Number == month).Name} {result!.Filter.Year}";
  }
  void ShowDetail(int month)
  {
    BeginDetail(month, "Integración de egresos");
    detail = result!.Details(month);
  }
  void ShowTaxes(int month)
  {
    BeginDetail(month, "Impuestos de egresos");
    taxLines = ExpenseResult.TaxLines(months.Single(x => x.Number == month));
  }
  oVisorCfdiCancelados Document(olstVisorSATEgresosRDetalle row)
   => ExpenseService.Document(row, result!.Filter.Direction);
  FiscalDocumentPreview Preview(olstVisorSATEgresosRDetalle row)
   => ExpenseService.Preview(row, result!.Filter.Direction);
  /// <summary>
  /// 0 gives the all-periods label; 1–12 give the es-MX month name, e.g. 3 gives "marzo".
  /// </summary>
  static string PeriodLabel(int period) => period == 0 ? "Todos los periodos"
   : System.Globalization.CultureInfo.GetCultureInfo("es-MX")
    .DateTimeFormat.GetMonthName(period);
  Task Export() => RunAsync(async () =>
  {
    if (result is null) throw new WorkflowException("Realiza una consulta primero.");
    // The columns are every public property of the detail row type except the three ID properties;
    // a null path means the user cancelled the save.
    string? path = await Reports.ExportAsync(result.Rows,
     [.. typeof(olstVisorSATEgresosRDetalle).GetProperties()
      .Where(p => p.Name is not ("Id" or "CfdiXmlDescargadosID" or "CfdiID"))
      .Select(p => p.Name)],
     $"Visor SAT Egreso {result.Filter.Direction} {result.Filter.Year}",
     NewRequest());
    Notice = path is null ? "Exportación cancelada." : $"Reporte guardado en {path}";
  });
  Task HandleKey(KeyboardEventArgs e)
  {
    // F12 runs the query, Alt+Numpad1 exports, and Escape navigates to the app's base address.
    if (e.Key == "F12") return Consult();
    if (e.AltKey && e.Code == "Numpad1") return Export();
    if (e.Key == "Escape") Navigation.NavigateTo("");
    return Task.CompletedTask;
  }
  /// <summary>
  /// Cancels any running request before disposing its source, then runs base disposal.
  /// </summary>
  public override void Dispose() { request?.Cancel(); request?.Dispose(); base.Dispose(); }
}
