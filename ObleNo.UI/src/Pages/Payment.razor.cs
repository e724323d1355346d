/*
 * Shows a taxpayer's issued ("Emitidos") or received ("Recibidos") payments, grouped by payment
 * month, as a hand-built Blazor page. When the page starts and a taxpayer is selected, Load
 * fetches the filter options from PaymentService. PaymentFilters then edits `filter`, and Consult
 * runs the query, narrows the months to the chosen period and computes KPIs from them. Month cards
 * open a drawer with either the detail rows or the tax lines, and Export writes the result rows
 * through GridReportService. Each async operation takes a fresh token from NewRequest and stores
 * its source in `request`, which Cancel and Dispose act on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.UI.Components;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using System.Globalization;

namespace ObleNo.UI.Pages;

[Route("/visores/pagos")]
public class Payment : WorkflowComponent
{
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] GridReportService Reports { get; set; } = default!;
    [Inject] PaymentService Service { get; set; } = default!;
    [Inject] DesktopSession Session { get; set; } = default!;
    PaymentOptions options = new(new CalnoTia.Objetos.VisorSAT.olstVisorSATPagos());
    PaymentFilter filter = new("", 0, "");
    PaymentResult? result;
    IReadOnlyList<PaymentMonth> months = [];
    IReadOnlyList<DashboardKpi> kpis = [];
    /// <summary>
    /// Together with `taxLines`, this selects the drawer. Null means no drawer. Non-null with null
    /// `taxLines` shows the document explorer, and non-null `taxLines` shows the tax breakdown.
    /// </summary>
    IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle>? detail;
    IReadOnlyList<FiscalAmountLine>? taxLines;
    string detailTitle = "";
    CancellationTokenSource? request;

    protected override async Task OnInitializedAsync()
    {
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    /// <summary>
    /// Disposes the previous source and links the new one to `Lifetime.Token`, so disposing the
    /// page also cancels the call. Only the latest request can be cancelled through `request`.
    /// </summary>
    CancellationToken NewRequest()
    {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// Clears the drawer, the result, the filter and the options before awaiting, so the filter UI
    /// shows no leftovers from an earlier load while the service call runs.
    /// </summary>
    Task Load() => RunAsync(async () =>
    {
        CloseDetail();
        result = null;
        filter = new PaymentFilter("", 0, "");
        options = new PaymentOptions(new CalnoTia.Objetos.VisorSAT.olstVisorSATPagos());
        options = await Service.LoadAsync(NewRequest());
        // A notice is set only when neither direction has any year. One direction being empty is
        // accepted.
        if (options.Years("Emitidos").Count is 0 && options.Years("Recibidos").Count is 0)
            Notice = "No hay ejercicios de pagos disponibles para este contribuyente.";
    });

    /// <summary>
    /// Edits are dropped while Busy, so the filter stays as it was when the running operation
    /// started.
    /// </summary>
    void ChangeFilter(PaymentFilter value) { if (!Busy) filter = value; }

    Task Consult()
        => RunAsync(async () =>
        {
            CloseDetail();
            result = null;
            result = await Service.QueryAsync(filter, options, NewRequest());
            // Period 0 keeps every month. Any other value keeps only the month whose Number
            // matches, so period 3 leaves just month 3. KPIs are then computed from this narrowed
            // list, so they match the cards shown.
            months = result.Filter.Period is 0
                ? result.Months
                : [.. result.Months.Where(x => x.Number == result.Filter.Period)];
            kpis = PaymentResult.Kpis(months);
        });

    /// <summary>
    /// Cancels the token of the most recent request only, and sets the notice whether or not
    /// anything was running.
    /// </summary>
    void Cancel()
    {
        request?.Cancel();
        Notice = "Consulta cancelada.";
    }

    void CloseDetail()
    {
        detail = null;
        taxLines = null;
    }

    /// <summary>
    /// Setting `detail` to an empty list opens the explorer drawer at once. `Single` throws unless
    /// exactly one shown month has this number, and `result` must already be set.
    /// </summary>
    void BeginDetail(int month, string title)
    {
        CloseDetail();
        detail = [];
        // The title joins the given title, the month's Name and the year of the query that
        // produced `result`.
        detailTitle = $"{title} · {months.Single(x => x.Number == month).Name} {result!.Filter.Year}";
    }

    void ShowDetail(int month)
    {
        BeginDetail(month, "Integración de pagos");
        // Replaces the empty list with the month's rows and leaves `taxLines` null, so the
        // document explorer drawer renders.
        detail = result!.Details(month);
    }

    void ShowTaxes(int month)
    {
        BeginDetail(month, "Impuestos de pagos");
        // Leaves `detail` as the empty list set by BeginDetail. The non-null `taxLines` makes the
        // render tree choose the tax breakdown drawer.
        taxLines = PaymentResult.TaxLines(months.Single(x => x.Number == month));
    }
    /// <summary>
    /// Uses the direction stored in `result`, not the current `filter`, so rows are read with the
    /// direction they were queried under even after the filter changes.
    /// </summary>
    CalnoTia.VisorCFDI.oVisorCfdiCancelados Document(
        CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle row)
        => PaymentService.Document(row, result!.Filter.Direction);
    FiscalDocumentPreview Preview(
        CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle row)
        => PaymentService.Preview(row, result!.Filter.Direction);

    /// <summary>
    /// Period 0 gives the all-periods label. Any other value gives the es-MX month name, for
    /// example 3 gives "marzo".
    /// </summary>
    static string PeriodLabel(int period) => period is 0
        ? "Todos los periodos"
        : CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(period);

    Task Export() => RunAsync(async () =>
    {
        if (result is null) throw new WorkflowException("Realiza una consulta primero.");
        // The exported columns are every public property of the row type except the four ID
        // columns.
        var path = await Reports.ExportAsync(result.Rows,
            [.. typeof(CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle).GetProperties()
                .Where(p => p.Name is not ("Id" or "CfdiXmlDescargadosID"
                    or "CfdiID" or "CfdiPagoPagoDoctoRelacionadoID"))
                .Select(p => p.Name)],
            $"Visor SAT Pago {result.Filter.Direction} {result.Filter.Year}", NewRequest());
        // A null path from the report service is reported as a cancelled export.
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    /// <summary>
    /// F12 consults, Alt with the keypad 1 key exports, and Escape navigates to the app's base
    /// address. Any other key does nothing.
    /// </summary>
    Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "F12") return Consult();
        if (e.AltKey && e.Code == "Numpad1") return Export();
        if (e.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels and disposes the pending request before the base cleanup, so a running service call
    /// is stopped along with the page.
    /// </summary>
    public override void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed per call site because Blazor's diff matches frames by them. The
    /// drawers use numbers above the ones in RenderWorkflow and render after IconPage inside the
    /// outer div.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "payment-view");
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(3);
        builder.AddComponentParameter(4, "Title", "Visor SAT · Pago");
        builder.AddComponentParameter(5, "Description",
            "Pagos emitidos y recibidos por mes de pago, ingresos relacionados y desglose de impuestos.");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(7);
            page.AddAttribute(8, "ChildContent", (RenderFragment)RenderWorkflow);
            page.CloseComponent();
        }));
        builder.CloseComponent();

        // Local copies make the child-content lambdas capture the lists as they were at render
        // time rather than reading the fields later.
        var items = detail;
        if (items is not null)
        {
            var taxes = taxLines;
            if (taxes is not null)
            {
                builder.OpenComponent<IconDrawer>(59);
                builder.AddComponentParameter(60, "Title", detailTitle);
                builder.AddComponentParameter(61, "Closed", EventCallback.Factory.Create(this, CloseDetail));
                builder.AddAttribute(62, "ChildContent", (RenderFragment)(drawer =>
                {
                    drawer.OpenComponent<FiscalAmountBreakdown>(63);
                    drawer.AddComponentParameter(64, "Items", taxes);
                    drawer.AddComponentParameter(65, "Title", detailTitle);
                    drawer.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<FiscalDocumentExplorerDrawer<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle>>(66);
                builder.AddComponentParameter(67, "Items", items);
                builder.AddComponentParameter(68, "Title", detailTitle);
                builder.AddComponentParameter(69, "Document",
                    new Func<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle, CalnoTia.VisorCFDI.oVisorCfdiCancelados>(Document));
                builder.AddComponentParameter(70, "Preview",
                    new Func<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle, FiscalDocumentPreview>(Preview));
                builder.AddComponentParameter(71, "Closed", EventCallback.Factory.Create(this, CloseDetail));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Rendered as SessionGate's child content. It shows feedback, filters and actions, then either
    /// the last result or an empty-state hint.
    /// </summary>
    void RenderWorkflow(RenderTreeBuilder content)
    {
        content.OpenComponent<WorkflowFeedback>(9);
        content.AddComponentParameter(10, "Error", Error);
        content.AddComponentParameter(11, "Notice", Notice);
        content.AddComponentParameter(12, "Busy", Busy);
        content.CloseComponent();
        content.AddMarkupContent(13, "\n    ");

        content.OpenComponent<PaymentFilters>(14);
        content.AddComponentParameter(15, "Options", options);
        content.AddComponentParameter(16, "Filter", filter);
        content.AddComponentParameter(17, "Busy", Busy);
        content.AddComponentParameter(18, "Changed", EventCallback.Factory.Create<PaymentFilter>(this, ChangeFilter));
        content.AddComponentParameter(19, "Consult", EventCallback.Factory.Create(this, Consult));
        content.CloseComponent();
        content.AddMarkupContent(20, "\n    ");

        content.OpenElement(21, "div");
        content.AddAttribute(22, "class", "status-actions");
        content.OpenComponent<IconButton>(23);
        content.AddComponentParameter(24, "Disabled", Busy);
        content.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        content.AddAttribute(26, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(27, "Actualizar parámetros")));
        content.CloseComponent();
        // The cancel button appears only while an operation is running.
        if (Busy)
        {
            content.OpenComponent<IconButton>(28);
            content.AddComponentParameter(29, "Variant", "danger");
            content.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            content.AddAttribute(31, "ChildContent", (RenderFragment)(button => button.AddContent(32, "Cancelar consulta")));
            content.CloseComponent();
        }
        content.CloseElement();

        var data = result;
        if (data is not null)
        {
            content.OpenElement(33, "div");
            content.AddAttribute(34, "class", "ppd-result-heading");
            content.OpenElement(35, "p");
            content.AddContent(36, data.Filter.Direction);
            content.AddMarkupContent(37, " · ");
            content.AddContent(38, data.Filter.Year);
            content.AddMarkupContent(39, " · ");
            content.AddContent(40, PeriodLabel(data.Filter.Period));
            content.AddContent(41, " ");
            content.AddMarkupContent(42, "<span class=\"muted\">· Resultados de la última consulta</span>");
            content.CloseElement();
            content.OpenComponent<IconButton>(43);
            // Export is disabled while busy or when the last query returned no rows.
            content.AddComponentParameter(44, "Disabled", Busy || data.Rows.Count == 0);
            content.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
            content.AddAttribute(46, "ChildContent", (RenderFragment)(button =>
                button.AddContent(47, data.Filter.Period == 0 ? "Exportar ejercicio" : "Exportar periodo")));
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(48, "\n        ");

            content.OpenComponent<DashboardKpis>(49);
            content.AddComponentParameter(50, "Items", kpis);
            content.CloseComponent();
            content.AddMarkupContent(51, "\n        ");

            content.OpenElement(52, "div");
            content.AddAttribute(53, "class", "income-months");
            foreach (var month in months)
            {
                content.OpenComponent<PaymentMonthCard>(54);
                content.AddComponentParameter(55, "Month", month);
                content.AddComponentParameter(56, "Detail", EventCallback.Factory.Create<int>(this, ShowDetail));
                content.AddComponentParameter(57, "Taxes", EventCallback.Factory.Create<int>(this, ShowTaxes));
                // Keying each card by month number lets the diff keep cards matched to their
                // months when the list is narrowed or reordered.
                content.SetKey(month.Number);
                content.CloseComponent();
            }
            content.CloseElement();
        }
        else if (!Busy)
        {
            // The hint shows only when there is no result and nothing is running. While a query is
            // in progress this area stays blank.
            content.AddMarkupContent(58,
                "<p class=\"grid-empty\">Selecciona tipo de consulta y ejercicio, ajusta los filtros y pulsa Consultar.</p>");
        }
    }
}
