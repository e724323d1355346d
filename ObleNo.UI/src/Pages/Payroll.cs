/*
 * Blazor page that loads the payroll options, lets the user build a filter, queries payroll
 * results by month and shows them as KPIs and month cards, with a side drawer for one month's
 * documents or its grouped breakdown and exports of integration or analytical reports. Each
 * operation goes through the base component's RunAsync and takes its token from NewRequest, so
 * starting one operation cancels the one before it. Load resets the filter and any result. Consult
 * replaces the result. The detail and export methods read the current result and its filter.
 * Keyboard shortcuts on the wrapper element call the same methods as the buttons.
 */
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading;

namespace ObleNo.UI.Pages;

[Route("/visores/nomina")]
public class Payroll : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private PayrollReportService Reports { get; set; } = null!;
    [Inject] private PayrollService Service { get; set; } = null!;
    [Inject] private ObleNo.Application.Access.DesktopSession Session { get; set; } = null!;

    /// <summary>
    /// Starts with empty options so the filters can render before Load has finished.
    /// </summary>
    private PayrollOptions options = new(new olstVisorSATNominasP());
    private PayrollFilter filter = new("", 0, 0);
    private PayrollResult? result;
    private IReadOnlyList<DashboardKpi> kpis = Array.Empty<DashboardKpi>();
    private IReadOnlyList<olstVisorSATNominas> details = Array.Empty<olstVisorSATNominas>();
    private IReadOnlyList<olstVisorSATNominasGrupos>? breakdown;
    private string detailTitle = "";
    private int? selectedMonth;
    /// <summary>
    /// Source of the single operation in flight; it is replaced on each new operation and linked to
    /// the component's lifetime token.
    /// </summary>
    private CancellationTokenSource? request;

    protected override async Task OnInitializedAsync()
    {
        // Without a selected taxpayer nothing is loaded and the page keeps its empty options.
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    /// <summary>
    /// Cancels and disposes the previous source before making a new one, so an older query or
    /// export still awaiting its token is aborted. The linked source also cancels when
    /// Lifetime.Token does.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task Load() => RunAsync(async () =>
    {
        // Clears the drawer, result, filter and options before awaiting, so values for the
        // previous options never show beside the new ones.
        CloseDetail();
        result = null;
        filter = new("", 0, 0);
        options = new PayrollOptions(new olstVisorSATNominasP());
        options = await Service.LoadAsync(NewRequest());
        // The notice appears only when neither "Emitidos" nor "Recibidos" has a year.
        if (options.Years("Emitidos").Count == 0 && options.Years("Recibidos").Count == 0)
            Notice = "No hay ejercicios de nómina disponibles para este contribuyente.";
    });

    private void ChangeFilter(PayrollFilter value)
    {
        // Edits are ignored while busy, so the filter behind a running query does not change under
        // it.
        if (!Busy) filter = value;
    }

    /// <summary>
    /// A period outside 1 to 12, such as the default 0, shows every month. Period 3 shows only the
    /// month whose Number is 3.
    /// </summary>
    private static IReadOnlyList<PayrollMonth> VisibleMonths(PayrollResult value) =>
        value.Filter.Period is < 1 or > 12
            ? value.Months
            : value.Months.Where(x => x.Number == value.Filter.Period).ToArray();

    private Task Consult() => RunAsync(async () =>
    {
        CloseDetail();
        // Cleared before the await so a failed or cancelled query leaves no stale result on
        // screen. kpis keeps its old value, but it is only rendered while result is set.
        result = null;
        result = await Service.QueryAsync(filter, options, NewRequest());
        kpis = result.Kpis;
    });

    private void Cancel()
    {
        // Only signals the token and sets the notice at once. The source is disposed later by the
        // next NewRequest or by Dispose.
        request?.Cancel();
        Notice = "Operación cancelada.";
    }

    private void CloseDetail()
    {
        selectedMonth = null;
        details = Array.Empty<olstVisorSATNominas>();
        breakdown = null;
    }

    private void ShowDetail(int month)
    {
        // Month is 1-based and indexes Months as month − 1, so month 1 reads Months[0]. This
        // relies on Months being ordered from the first month. The null-forgiving read holds
        // because the month cards are only rendered while result is set.
        CloseDetail();
        selectedMonth = month;
        var value = result!;
        details = value.Details(month);
        detailTitle = $"Integración de nómina · {value.Months[month - 1].Name} {value.Filter.Year}";
    }

    private void ShowBreakdown(int month)
    {
        // Reuses ShowDetail for the selection and rows, then sets breakdown. A non-null breakdown
        // makes the render choose the grid drawer, and the title is overwritten.
        ShowDetail(month);
        var value = result!;
        breakdown = value.Breakdown(month);
        detailTitle = $"Desglose de nómina · {value.Months[month - 1].Name} {value.Filter.Year}";
    }

    private oVisorCfdiCancelados? Document(olstVisorSATNominas row) =>
        PayrollService.Document(row, result!.Filter.Direction);

    private FiscalDocumentPreview Preview(olstVisorSATNominas row) =>
        PayrollService.Preview(row, result!.Filter.Direction);

    private Task ExportIntegration() => Export(false, null);
    private Task ExportAnalytical(int? month) => Export(true, month);

    private Task Export(bool analytical, int? month) => RunAsync(async () =>
    {
        // The check comes before NewRequest, so calling without a result does not cancel an
        // operation already running.
        if (result is null) throw new ObleNo.Application.Access.WorkflowException("Realiza una consulta primero.");
        var token = NewRequest();
        var path = analytical
            ? await Reports.AnalyticalAsync(result, month, token)
            : await Reports.IntegrationAsync(result, token);
        // A null path from the report service is reported as a cancelled export.
        Notice = path is null ? "Exportación cancelada." : $"Reporte guardado en {path}";
    });

    private Task HandleKey(KeyboardEventArgs e)
    {
        // F12 runs a query. Alt with the numpad 1 or 2 key exports integration, or the analytical
        // report for the whole year. The numpad shortcuts match on Code, the physical key.
        if (e.Key == "F12") return Consult();
        if (e.AltKey && e.Code == "Numpad1") return ExportIntegration();
        if (e.AltKey && e.Code == "Numpad2") return ExportAnalytical(null);
        // Escape navigates to the empty relative path, which resolves to the app's base URI.
        if (e.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }

    public override void Dispose()
    {
        // Cancels any operation in flight before disposing its source and then the base component.
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "payroll-view");
        // The handler sits on the wrapper element so key presses from the inner filters and grids
        // can reach it.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(3);
        builder.AddComponentParameter(4, "Title", "Visor SAT · Nómina");
        builder.AddComponentParameter(5, "Description", "Recibos por mes de pago, percepciones, deducciones, subsidio e ISR.");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(7);
            page.AddAttribute(8, "ChildContent", (RenderFragment)RenderContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();

        // The drawer is rendered after IconPage inside the same wrapper, and only while a month is
        // selected and a result exists.
        if (selectedMonth.HasValue && result is not null)
        {
            // Copied to a local so the child content renders the breakdown captured in this render
            // pass.
            var groups = breakdown;
            if (groups is not null)
            {
                builder.OpenComponent<IconDrawer>(68);
                builder.AddComponentParameter(69, "Title", detailTitle);
                builder.AddComponentParameter(70, "Closed", EventCallback.Factory.Create(this, CloseDetail));
                builder.AddAttribute(71, "ChildContent", (RenderFragment)(drawer =>
                {
                    drawer.OpenComponent<FiscalDetailGrid<olstVisorSATNominasGrupos>>(72);
                    drawer.AddComponentParameter(73, "Items", groups);
                    drawer.AddComponentParameter(74, "Title", detailTitle);
                    drawer.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                // Without a breakdown, the document explorer gets the month's rows plus the
                // Document and Preview delegates, which resolve rows with the result's direction.
                builder.OpenComponent<FiscalDocumentExplorerDrawer<olstVisorSATNominas>>(75);
                builder.AddComponentParameter(76, "Items", details);
                builder.AddComponentParameter(77, "Title", detailTitle);
                builder.AddComponentParameter(78, "Document", (Func<olstVisorSATNominas, oVisorCfdiCancelados?>)Document);
                builder.AddComponentParameter(79, "Preview", (Func<olstVisorSATNominas, FiscalDocumentPreview>)Preview);
                builder.AddComponentParameter(80, "Closed", EventCallback.Factory.Create(this, CloseDetail));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(9);
        builder.AddComponentParameter(10, "Error", Error);
        builder.AddComponentParameter(11, "Notice", Notice);
        builder.AddComponentParameter(12, "Busy", Busy);
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n    ");
        builder.OpenComponent<PayrollFilters>(14);
        builder.AddComponentParameter(15, "Options", options);
        builder.AddComponentParameter(16, "Filter", filter);
        builder.AddComponentParameter(17, "Busy", Busy);
        builder.AddComponentParameter(18, "Changed", EventCallback.Factory.Create<PayrollFilter>(this, ChangeFilter));
        builder.AddComponentParameter(19, "Consult", EventCallback.Factory.Create(this, Consult));
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n    ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "status-actions");
        builder.OpenComponent<IconButton>(23);
        builder.AddComponentParameter(24, "Disabled", Busy);
        // Runs the full Load again, which also resets the filter and clears any result.
        builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(27, "Actualizar parámetros")));
        builder.CloseComponent();
        // The cancel button exists only while an operation is busy.
        if (Busy)
        {
            builder.OpenComponent<IconButton>(28);
            builder.AddComponentParameter(29, "Variant", "danger");
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(32, "Cancelar operación")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        var value = result;
        if (value is not null)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "ppd-result-heading");
            builder.OpenElement(35, "p");
            builder.AddContent(36, value.Filter.Direction);
            builder.AddMarkupContent(37, " · ");
            builder.AddContent(38, value.Filter.Year);
            builder.AddContent(39, " ");
            builder.AddMarkupContent(40, "<span class=\"muted\">· Resultados de la última consulta</span>");
            builder.CloseElement();
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "status-actions");
            builder.OpenComponent<IconButton>(43);
            // Integration export is disabled while busy or when the result has no rows. The
            // analytical button below checks Analytical instead.
            builder.AddComponentParameter(44, "Disabled", Busy || value.Rows.Count == 0);
            builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportIntegration));
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(47, "Exportar integración")));
            builder.CloseComponent();
            builder.AddMarkupContent(48, "\n            ");
            builder.OpenComponent<IconButton>(49);
            builder.AddComponentParameter(50, "Disabled", Busy || value.Analytical.Count == 0);
            builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)(() => ExportAnalytical(null))));
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(53, "Exportar analítica del ejercicio")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n        ");
            builder.OpenComponent<DashboardKpis>(55);
            builder.AddComponentParameter(56, "Items", kpis);
            builder.CloseComponent();
            builder.AddMarkupContent(57, "\n        ");
            builder.AddMarkupContent(58, "<p class=\"muted\">Los recibos cuentan UUID distintos por mes de pago; una nómina puede contener varios conceptos.</p>\n        ");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "income-months");
            // Each card gets callbacks for detail, breakdown and a single-month analytical export,
            // all taking the month number.
            foreach (var m in VisibleMonths(value))
            {
                builder.OpenComponent<PayrollMonthCard>(61);
                builder.AddComponentParameter(62, "Month", m);
                builder.AddComponentParameter(63, "Busy", Busy);
                builder.AddComponentParameter(64, "Detail", EventCallback.Factory.Create<int>(this, ShowDetail));
                builder.AddComponentParameter(65, "Breakdown", EventCallback.Factory.Create<int>(this, ShowBreakdown));
                builder.AddComponentParameter(66, "Analytical", EventCallback.Factory.Create<int>(this, (Func<int, Task>)(month => ExportAnalytical(month))));
                // Keying by month number keeps each card's identity when VisibleMonths changes
                // between queries.
                builder.SetKey(m.Number);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else if (!Busy)
        {
            // The hint shows only with no result and nothing running, so it is hidden during the
            // first load or query.
            builder.AddMarkupContent(67, "<p class=\"grid-empty\">Selecciona tipo de consulta y ejercicio de pago y pulsa Consultar.</p>");
        }
    }
}
