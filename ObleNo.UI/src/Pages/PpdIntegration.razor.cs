/*
 * Runs a fiscal page that loads PPD query options for the selected taxpayer, lets the user edit a
 * filter and run a query, then shows KPIs and one card per month, with a side drawer for row
 * detail, tax breakdown, payment periods and per-payment rows. Data flows from Load into options,
 * from the PpdFilters component into filter, and from Consult into result, months and kpis, which
 * the render methods read. Every service call takes its token from NewRequest, so the Cancel
 * button, keyboard actions and Dispose all act on the one request source held in request. The
 * drawer's contents are chosen by which of detail, taxRows, periodRows and paymentDetail are set.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;

namespace ObleNo.UI.Pages;

[Route("/integraciones/ppd")]
public class PpdIntegration: WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private PpdReportService Reports { get; set; } = default!;
    [Inject] private PpdService Service { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    /// <summary>
    /// Starts from an empty parameter object, so the filter component has options to render before
    /// LoadAsync returns.
    /// </summary>
    private PpdOptions options = new(new olstVisorSATIngresosPpdP());
    private PpdFilter filter = new("", 0, "", null, null, 0);
    private PpdResult? result;
    private IReadOnlyList<PpdMonth> months = Array.Empty<PpdMonth>();
    private IReadOnlyList<DashboardKpi> kpis = Array.Empty<DashboardKpi>();
    /// <summary>
    /// A non-null value here is what makes the drawer render; taxRows and periodRows then decide
    /// which view appears inside it.
    /// </summary>
    private IReadOnlyList<olstVisorSATInresosPPDR>? detail;
    private IReadOnlyList<olstVisorSATInresosPPDTipoR>? taxRows;
    private IReadOnlyList<olstVisorSATInresosPPDTipoPeriodoR>? periodRows;
    /// <summary>
    /// Keeps the month whose drawer is open, so ShowPayment and the "back to periods" button can
    /// return to the same month.
    /// </summary>
    private int selectedMonth;
    private bool paymentDetail;
    private string detailTitle = "";
    /// <summary>
    /// Holds the source for the latest operation; each NewRequest replaces it, so Cancel only
    /// reaches the most recent call.
    /// </summary>
    private CancellationTokenSource? request;
    protected override async Task OnInitializedAsync()
    {
        if (Session.SelectedTaxpayer is not null) await Load();
    }
    /// <summary>
    /// Disposes the previous source and links a new one to the component lifetime, so the token is
    /// cancelled either by Cancel or when the component's lifetime token ends.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }
    private Task Load() => RunAsync(async () =>
    {
        // Clears the drawer, result and filter before awaiting, so nothing from the previous
        // options stays on screen.
        CloseDetail();
        result = null;
        filter = new("", 0, "", null, null, 0);
        // Reset before the await, so that if LoadAsync throws, the page keeps empty options rather
        // than the previous ones.
        options = new(new olstVisorSATIngresosPpdP());
        options = await Service.LoadAsync(NewRequest());
        // The notice appears only when both "Emitidos" and "Recibidos" have no years.
        if (options.Years("Emitidos").Count == 0 && options.Years("Recibidos").Count == 0) Notice = "No hay ejercicios PPD disponibles para este contribuyente.";
    });
    private void ChangeFilter(PpdFilter value)
    {
        // Edits arriving while an operation runs are dropped, so the shown filter keeps matching
        // the one being used.
        if (!Busy) filter = value;
    }
    private Task Consult() => RunAsync(async () =>
    {
        CloseDetail();
        // Cleared before the await, so a failed query leaves no stale result.
        result = null;
        result = await Service.QueryAsync(filter, options, NewRequest());
        // A period from 1 to 12 narrows the cards to that month; any other value, such as 0, keeps
        // all months. With Period 3, only the month whose Number is 3 remains.
        months = result.Filter.Period is >= 1 and <= 12 ? result.Months.Where(x => x.Number == result.Filter.Period).ToArray() : result.Months;
        // KPIs are computed from the narrowed list, so they describe a single month when one is
        // chosen.
        kpis = PpdPresentation.Kpis(months);
    });
    private void Cancel()
    {
        // Only signals the token from the last NewRequest; the notice is set whether or not
        // anything was running.
        request?.Cancel();
        Notice = "Operación cancelada.";
    }
    private void CloseDetail()
    {
        detail = null;
        taxRows = null;
        periodRows = null;
        paymentDetail = false;
    }
    /// <summary>
    /// Sets detail to an empty array so the drawer opens at once. Single throws if the month is not
    /// among the shown months. A title looks like "Impuestos PPD · &lt;month name&gt;
    /// &lt;year&gt;".
    /// </summary>
    private void BeginDetail(int month, string title)
    {
        CloseDetail();
        selectedMonth = month;
        detail = Array.Empty<olstVisorSATInresosPPDR>();
        detailTitle = $"{title} · {months.Single(x => x.Number == month).Name} {result!.Filter.Year}";
    }
    private void ShowDetail(int month)
    {
        BeginDetail(month, "Integración PPD");
        detail = result!.Details(month);
    }
    private void ShowTaxes(int month)
    {
        BeginDetail(month, "Impuestos PPD");
        // detail stays an empty array here; BuildDetail checks taxRows before the grid, so the
        // drawer shows the tax breakdown.
        taxRows = result!.Taxes(month);
    }
    private void ShowPeriods(int month)
    {
        BeginDetail(month, "Períodos de pago PPD");
        periodRows = result!.Periods(month);
    }
    private void ShowPayment(int year, int month)
    {
        // The title's month context comes from selectedMonth, while year and month identify the
        // payment period; month 3 formats as "03". BeginDetail clears periodRows and
        // paymentDetail, so the flag must be set after it.
        BeginDetail(selectedMonth, $"Egresos y pagos {year}/{month:00}");
        paymentDetail = true;
        detail = result!.PaymentDetails(selectedMonth, year, month);
    }
    /// <summary>
    /// Uses the direction of the last query, not the current filter, to build the document for a
    /// row.
    /// </summary>
    private oVisorCfdiCancelados Document(olstVisorSATInresosPPDR row) => PpdService.Document(row, result!.Filter.Direction);
    private Task Export(PpdExportKind kind) => RunAsync(async () =>
    {
        if (result is null) throw new WorkflowException("Realiza una consulta primero.");
        var file = await Reports.ExportAsync(result, kind, NewRequest());
        // A null file name is reported as a cancelled export.
        Notice = file is null ? "Exportación cancelada." : "Reporte guardado en " + file;
    });
    private Task HandleKey(KeyboardEventArgs e)
    {
        // F12 runs a query, Alt with Numpad1, Numpad2 or Numpad3 exports integration, analytical
        // or balances, and Escape navigates to the app's base address.
        if (e.Key == "F12") return Consult();
        if (e.AltKey && e.Code is "Numpad1" or "Numpad2" or "Numpad3") return Export(e.Code == "Numpad1" ? PpdExportKind.Integration : e.Code == "Numpad2" ? PpdExportKind.Analytical : PpdExportKind.Balances);
        if (e.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }
    public override void Dispose()
    {
        // Cancels before disposing, so a running service call sees cancellation rather than a
        // disposed source.
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(2);
        builder.AddComponentParameter(3, "Title", "Integración de ingresos PPD");
        builder.AddComponentParameter(4, "Description", "Conciliación mensual de ingresos, egresos y pagos diferidos o en parcialidades.");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(6);
            page.AddAttribute(7, "ChildContent", (RenderFragment)BuildContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        // The drawer sits outside IconPage and renders only while detail is non-null; closing it
        // calls CloseDetail.
        if (detail is { } detailRows)
        {
            builder.OpenComponent<IconDrawer>(72);
            builder.AddComponentParameter(73, "Title", detailTitle);
            builder.AddComponentParameter(74, "Closed", EventCallback.Factory.Create(this, CloseDetail));
            builder.AddAttribute(75, "ChildContent", (RenderFragment)(drawer => BuildDetail(drawer, detailRows)));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
    private void BuildContent(RenderTreeBuilder content)
    {
        content.OpenComponent<WorkflowFeedback>(8);
        content.AddComponentParameter(9, "Error", Error);
        content.AddComponentParameter(10, "Notice", Notice);
        content.AddComponentParameter(11, "Busy", Busy);
        content.CloseComponent();
        content.OpenComponent<PpdFilters>(13);
        content.AddComponentParameter(14, "Options", options);
        content.AddComponentParameter(15, "Filter", filter);
        content.AddComponentParameter(16, "Busy", Busy);
        content.AddComponentParameter(17, "Changed", EventCallback.Factory.Create<PpdFilter>(this, ChangeFilter));
        content.AddComponentParameter(18, "Consult", EventCallback.Factory.Create(this, Consult));
        content.CloseComponent();
        content.OpenElement(20, "div");
        content.AddAttribute(21, "class", "status-actions");
        content.OpenComponent<IconButton>(22);
        content.AddComponentParameter(23, "Disabled", Busy);
        content.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        content.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(26, "Actualizar parámetros")));
        content.CloseComponent();
        if (Busy)
        {
            content.OpenComponent<IconButton>(27);
            content.AddComponentParameter(28, "Variant", "danger");
            content.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            content.AddAttribute(30, "ChildContent", (RenderFragment)(text => text.AddContent(31, "Cancelar")));
            content.CloseComponent();
        }
        content.CloseElement();
        if (result is { } current)
        {
            // Exports are disabled while busy or when the last query returned no rows.
            var exportDisabled = Busy || current.Rows.Count == 0;
            content.OpenElement(32, "div");
            content.AddAttribute(33, "class", "ppd-result-heading");
            content.OpenElement(34, "p");
            content.AddContent(35, current.Filter.Direction);
            content.AddMarkupContent(36, " · ");
            content.AddContent(37, current.Filter.Year);
            content.AddContent(38, " ");
            content.AddMarkupContent(39, "<span class=\"muted\">· Resultados de la última consulta</span>");
            content.CloseElement();
            content.OpenElement(40, "div");
            content.AddAttribute(41, "class", "status-actions");
            content.OpenComponent<IconButton>(42);
            content.AddComponentParameter(43, "Disabled", exportDisabled);
            content.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Export(PpdExportKind.Integration)));
            content.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(46, "Exportar integración")));
            content.CloseComponent();
            content.OpenComponent<IconButton>(48);
            content.AddComponentParameter(49, "Disabled", exportDisabled);
            content.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Export(PpdExportKind.Analytical)));
            content.AddAttribute(51, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(52, "Exportar analítica")));
            content.CloseComponent();
            content.OpenComponent<IconButton>(54);
            content.AddComponentParameter(55, "Disabled", exportDisabled);
            content.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Export(PpdExportKind.Balances)));
            content.AddAttribute(57, "ChildContent", (RenderFragment)(text => text.AddContent(58, "Exportar saldos")));
            content.CloseComponent();
            content.CloseElement();
            content.CloseElement();
            content.OpenComponent<DashboardKpis>(60);
            content.AddComponentParameter(61, "Items", kpis);
            content.CloseComponent();
            content.AddMarkupContent(63, "<p class=\"muted\">La diferencia suma ingresos, egresos y pagos con el signo recibido. Incidencias: diferencia de validación mayor a 1 o menor a −1.</p>");
            content.OpenElement(64, "div");
            content.AddAttribute(65, "class", "ppd-months");
            foreach (var month in months)
            {
                content.OpenComponent<PpdMonthCard>(66);
                content.AddComponentParameter(67, "Month", month);
                content.AddComponentParameter(68, "Detail", EventCallback.Factory.Create<int>(this, ShowDetail));
                content.AddComponentParameter(69, "Taxes", EventCallback.Factory.Create<int>(this, ShowTaxes));
                content.AddComponentParameter(70, "Periods", EventCallback.Factory.Create<int>(this, ShowPeriods));
                // Keys each card by month number, so cards are matched to the same month across
                // re-renders.
                content.SetKey(month.Number);
                content.CloseComponent();
            }
            content.CloseElement();
            // Returns early so the empty-state hint is not shown under results.
            return;
        }
        // The hint shows only when there is no result and nothing is running.
        if (!Busy) content.AddMarkupContent(71, "<p class=\"grid-empty\">Selecciona tipo de consulta y ejercicio; ajusta los filtros y pulsa Consultar.</p>");
    }
    private void BuildDetail(RenderTreeBuilder drawer, IReadOnlyList<olstVisorSATInresosPPDR> detailRows)
    {
        // Checked in order: payment periods, then taxes, then the row grid, so a set periodRows
        // wins even though detail is also set.
        if (periodRows is { } periods)
        {
            drawer.OpenComponent<PpdPaymentPeriods>(76);
            drawer.AddComponentParameter(77, "Rows", periods);
            drawer.AddComponentParameter(78, "Title", detailTitle);
            // Picking a period replaces the periods view with that payment's rows via ShowPayment.
            drawer.AddComponentParameter(79, "Selected", EventCallback.Factory.Create<PpdPaymentSelection>(this, x => ShowPayment(x.Year, x.Month)));
            drawer.CloseComponent();
            return;
        }
        if (taxRows is { } taxes)
        {
            drawer.OpenComponent<PpdTaxBreakdown>(80);
            drawer.AddComponentParameter(81, "Rows", taxes);
            drawer.AddComponentParameter(82, "Title", detailTitle);
            drawer.CloseComponent();
            return;
        }
        if (paymentDetail)
        {
            drawer.OpenComponent<IconButton>(83);
            // Rebuilds the periods view for the remembered month from result, without a new
            // service call.
            drawer.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPeriods(selectedMonth)));
            drawer.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(86, "Volver a períodos de pago")));
            drawer.CloseComponent();
        }
        drawer.OpenComponent<FiscalDetailGrid<olstVisorSATInresosPPDR>>(87);
        drawer.AddComponentParameter(88, "Items", detailRows);
        drawer.AddComponentParameter(89, "Title", detailTitle);
        // Lets the grid turn a row into a document using the direction of the last query.
        drawer.AddComponentParameter(90, "Document", new Func<olstVisorSATInresosPPDR, oVisorCfdiCancelados>(Document));
        drawer.CloseComponent();
    }
}
