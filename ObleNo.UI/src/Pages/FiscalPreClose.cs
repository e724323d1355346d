/*
 * A Blazor page that runs an on-demand monthly fiscal pre-close for the session's selected
 * taxpayer and shows the result, with evidence for each check. On start it loads the available
 * years, picks the latest one and a default month. Changing the year or month clears any earlier
 * result and selection. Evaluate calls the service with a token linked to the component lifetime,
 * replacing any request still running; Cancel and Dispose cancel that token. An evidence drawer is
 * rendered when a check is selected, and the check's Id decides which evidence view it shows.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace ObleNo.UI.Pages;

[Route("/herramientas/cierre-fiscal")]
public class FiscalPreClose : WorkflowComponent {
  [Inject] private FiscalPreCloseService Service { get; set; } = null!;
  [Inject] private DesktopSession Session { get; set; } = null!;
  private IReadOnlyList<int> years = Array.Empty<int>();
  private int year;
  private int period;
  private FiscalPreCloseResult? result;
  /// <summary>
  /// The check whose evidence drawer is open. Every path that clears or replaces result also clears
  /// this, so the drawer's use of result! relies on selected only being set from the checklist of
  /// the current result.
  /// </summary>
  private FiscalPreCloseCheck? selected;
  /// <summary>
  /// Token source for the latest evaluation only. NewRequest replaces it, and Cancel and Dispose
  /// signal it.
  /// </summary>
  private CancellationTokenSource? request;

  protected override async Task OnInitializedAsync() {
    // With no selected taxpayer nothing is loaded, so years stays empty and year and period stay
    // 0.
    if (Session.SelectedTaxpayer is null) return;
    await RunAsync(async () => {
      var available = await Service.LoadYearsAsync(Lifetime.Token);
      // Sorting the years in descending order makes FirstOrDefault pick the most recent year, or 0
      // when the service returns none.
      years = available.OrderDescending().ToArray();
      year = years.FirstOrDefault();
      // If year is the current calendar year, period is the current month, so in May it is 5; any
      // other year defaults to 12.
      period = year == DateTime.Today.Year ? DateTime.Today.Month : 12;
    });
  }

  /// <summary>
  /// Clearing result and selected stops a result computed for other filters from being shown and
  /// closes any open drawer.
  /// </summary>
  private Task ChangeYear(int value) {
    year = value;
    result = null;
    selected = null;
    return Task.CompletedTask;
  }

  private Task ChangePeriod(int value) {
    period = value;
    result = null;
    selected = null;
    return Task.CompletedTask;
  }

  /// <summary>
  /// Cancels and disposes the previous source before creating a new one, so only the newest
  /// evaluation can finish. Linking to Lifetime.Token means tearing down the component also cancels
  /// the request.
  /// </summary>
  private CancellationToken NewRequest() {
    request?.Cancel();
    request?.Dispose();
    request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
    return request.Token;
  }

  private Task Evaluate() => RunAsync(async () => {
    // The drawer is closed before the await, so it cannot show evidence from the result being
    // replaced.
    selected = null;
    result = await Service.EvaluateAsync(year, period, NewRequest());
    // Only a Ready status gives the message with no blocks; every other status tells the user to
    // review the flagged checks.
    Notice = result.Status == FiscalPreCloseStatus.Ready
      ? "Precierre completado sin bloqueos ni observaciones."
      : "Precierre completado. Revisa los controles marcados antes de cerrar el periodo.";
  });

  /// <summary>
  /// Only signals the token and leaves disposal to NewRequest or Dispose. The notice is set even
  /// when no request is running.
  /// </summary>
  private void Cancel() {
    request?.Cancel();
    Notice = "Precierre cancelado.";
  }

  private Task ShowEvidence(FiscalPreCloseCheck check) {
    selected = check;
    return Task.CompletedTask;
  }

  private Task CloseEvidence() {
    selected = null;
    return Task.CompletedTask;
  }

  /// <summary>
  /// Cancels any pending evaluation before base disposal, so an in-flight service call is told to
  /// stop.
  /// </summary>
  public override void Dispose() {
    request?.Cancel();
    request?.Dispose();
    base.Dispose();
  }

  protected override void BuildRenderTree(RenderTreeBuilder builder) {
    builder.OpenComponent<IconPage>(0);
    builder.AddComponentParameter(1, "Title", "Control de cierre fiscal");
    builder.AddComponentParameter(2, "Description", "Precierre mensual informativo que reúne integridad documental, CFDI no conformes y conciliaciones fiscales sin sustituir tus visores de detalle.");
    builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder0 => {
      __builder0.OpenComponent<SessionGate>(4);
      __builder0.AddAttribute(5, "ChildContent", (RenderFragment)(__builder1 => {
        __builder1.OpenComponent<WorkflowFeedback>(6);
        __builder1.AddComponentParameter(7, "Error", Error);
        __builder1.AddComponentParameter(8, "Notice", Notice);
        __builder1.AddComponentParameter(9, "Busy", Busy);
        __builder1.CloseComponent();
        __builder1.AddMarkupContent(10, "\n        ");
        __builder1.OpenComponent<FiscalPreCloseFilters>(11);
        __builder1.AddComponentParameter(12, "Years", years);
        __builder1.AddComponentParameter(13, "Year", year);
        __builder1.AddComponentParameter(14, "Period", period);
        __builder1.AddComponentParameter(15, "Busy", Busy);
        __builder1.AddComponentParameter(16, "YearChanged", EventCallback.Factory.Create<int>(this, ChangeYear));
        __builder1.AddComponentParameter(17, "PeriodChanged", EventCallback.Factory.Create<int>(this, ChangePeriod));
        __builder1.AddComponentParameter(18, "Evaluate", EventCallback.Factory.Create(this, Evaluate));
        __builder1.AddComponentParameter(19, "Cancel", EventCallback.Factory.Create(this, Cancel));
        __builder1.CloseComponent();
        // A summary, checklist and disclaimer need a result. Without one, the empty-state card
        // appears only when not Busy, so nothing extra shows while loading or evaluating.
        if (result is not null) {
          __builder1.OpenComponent<FiscalPreCloseSummary>(20);
          __builder1.AddComponentParameter(21, "Result", result);
          __builder1.CloseComponent();
          __builder1.AddMarkupContent(22, "\n            ");
          __builder1.OpenComponent<FiscalPreCloseChecklist>(23);
          __builder1.AddComponentParameter(24, "Checks", result.Checks);
          __builder1.AddComponentParameter(25, "Selected", EventCallback.Factory.Create<FiscalPreCloseCheck>(this, ShowEvidence));
          __builder1.CloseComponent();
          __builder1.AddMarkupContent(26, "\n            ");
          __builder1.AddMarkupContent(27, "<p class=\"preclose-disclaimer\">Este resultado es informativo y se calcula en tiempo real con los módulos actuales. No guarda un cierre ni reemplaza la revisión fiscal profesional.</p>");
        } else if (!Busy) {
          __builder1.OpenComponent<IconCard>(28);
          __builder1.AddComponentParameter(29, "Class", "preclose-empty");
          __builder1.AddAttribute(30, "ChildContent", (RenderFragment)(__builder2 => {
            __builder2.AddMarkupContent(31, "<h2>Expediente de precierre</h2>");
            __builder2.AddMarkupContent(32, "<p>Selecciona ejercicio y mes para consolidar las validaciones disponibles. Los resultados se conservarán mientras esta pestaña permanezca abierta.</p>");
          }));
          __builder1.CloseComponent();
        }
      }));
      __builder0.CloseComponent();
    }));
    builder.CloseComponent();
    // The drawer is a sibling rendered after IconPage closes, not inside the session gate, and it
    // appears only while a check is selected.
    if (selected is not null) {
      builder.OpenComponent<IconDrawer>(33);
      builder.AddComponentParameter(34, "Title", selected.Title);
      builder.AddComponentParameter(35, "Closed", EventCallback.Factory.Create(this, CloseEvidence));
      builder.AddAttribute(36, "ChildContent", (RenderFragment)(__builder1 => {
        __builder1.OpenElement(37, "div");
        __builder1.AddAttribute(38, "class", "preclose-evidence-heading");
        __builder1.OpenElement(40, "p");
        __builder1.AddContent(42, selected.Message);
        __builder1.CloseElement();
        __builder1.CloseElement();
        // The checks with Id "transferred", "retained" and "payroll" get dedicated views that take
        // the result's Data, Year and Period. Any other Id falls through to the generic view,
        // which takes the check itself plus Data.
        if (selected.Id == "transferred") {
          __builder1.OpenComponent<FiscalPreCloseTransferredEvidence>(43);
          __builder1.AddComponentParameter(44, "Data", result!.Data);
          __builder1.AddComponentParameter(45, "Year", result.Year);
          __builder1.AddComponentParameter(46, "Period", result.Period);
          __builder1.CloseComponent();
        } else if (selected.Id == "retained") {
          __builder1.OpenComponent<FiscalPreCloseRetainedEvidence>(47);
          __builder1.AddComponentParameter(48, "Data", result!.Data);
          __builder1.AddComponentParameter(49, "Year", result.Year);
          __builder1.AddComponentParameter(50, "Period", result.Period);
          __builder1.CloseComponent();
        } else if (selected.Id == "payroll") {
          __builder1.OpenComponent<FiscalPreClosePayrollEvidence>(51);
          __builder1.AddComponentParameter(52, "Data", result!.Data);
          __builder1.AddComponentParameter(53, "Year", result.Year);
          __builder1.AddComponentParameter(54, "Period", result.Period);
          __builder1.CloseComponent();
        } else {
          __builder1.OpenComponent<FiscalPreCloseEvidenceView>(55);
          __builder1.AddComponentParameter(56, "Check", selected);
          __builder1.AddComponentParameter(57, "Data", result!.Data);
          __builder1.CloseComponent();
        }
      }));
      builder.CloseComponent();
    }
  }
}
