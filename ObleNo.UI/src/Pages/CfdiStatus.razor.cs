/*
 * Blazor page at /visores/estatus that queries CFDI status for the selected taxpayer, built by
 * hand in BuildRenderTree rather than from markup. On start, and from the refresh button, it loads
 * the available years. Filter changes and the Consult callback run CfdiStatusService.QueryAsync,
 * and the result's cells go to a summary component. Picking a cell opens a drawer with that cell's
 * rows, where each row can be opened as PDF or XML and rows can be exported. Each load or query
 * runs through RunAsync with a fresh cancellation source linked to Lifetime.Token, which the
 * Cancel button and Dispose signal.
 */
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace ObleNo.UI.Pages;

[Route("/visores/estatus")]
public class CfdiStatus : WorkflowComponent {
    /// <summary>
    /// Starting filter; LoadYears resets to this same value, so the two must be kept in step.
    /// </summary>
    private StatusFilter filter = new(0, "Vigentes", "Todos", 0);
    private CfdiStatusResult? result;
    private IReadOnlyList<int> years = [];
    private IReadOnlyList<string> processes = ["Todos"];
    /// <summary>
    /// Rows of the open drawer; null means no drawer is shown, and HandleKey uses that to ignore
    /// shortcuts.
    /// </summary>
    private IReadOnlyList<oVisorCfdiCancelados>? detail;
    private string detailTitle = "";
    private CancellationTokenSource? request;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private UuidReportService Reports { get; set; } = default!;
    [Inject] private DocumentService Documents { get; set; } = default!;
    [Inject] private CfdiStatusService Service { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;

    /// <summary>
    /// Period 1 to 12 keeps only cells whose Month matches, so 3 shows the March cells; any other
    /// period, such as 0, shows every cell; no result gives an empty list.
    /// </summary>
    private IReadOnlyList<StatusCell> VisibleCells =>
        result is null || filter.Period is < 1 or > 12
            ? result?.Cells ?? []
            : [..result.Cells.Where(x => x.Month == filter.Period)];

    /// <summary>
    /// Sequence numbers are fixed literals because Blazor's diffing matches output by them, so each
    /// new element or parameter needs its own unused number; the outer div's onkeydown routes keys
    /// from the whole page to HandleKey.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(2);
        builder.AddComponentParameter(3, "Title", "Estatus de CFDI");
        builder.AddComponentParameter(4, "Description", "Consulta comprobantes vigentes y cancelados; abre su detalle desde cada cifra.");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(page => {
            page.OpenComponent<SessionGate>(6);
            page.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder content) {
        content.OpenComponent<WorkflowFeedback>(8);
        content.AddComponentParameter(9, "Error", Error);
        content.AddComponentParameter(10, "Notice", Notice);
        content.AddComponentParameter(11, "Busy", Busy);
        content.CloseComponent();

        content.OpenComponent<IconCard>(13);
        content.AddComponentParameter(14, "ChildContent", (RenderFragment)BuildToolbar);
        content.CloseComponent();

        if (result is not null) {
            content.OpenComponent<CfdiStatusSummary>(40);
            content.AddComponentParameter(41, "Cells", VisibleCells);
            content.AddComponentParameter(42, "Selected", EventCallback.Factory.Create<StatusCell>(this, ShowDetail));
            content.AddComponentParameter(43, "Busy", Busy);
            content.CloseComponent();
            if (result.Rows.Count == 0)
                content.AddMarkupContent(44, "<p class=\"grid-empty\">No hay comprobantes para los filtros seleccionados.</p>");
        } else if (!Busy) {
            content.AddMarkupContent(45, "<div class=\"grid-empty\">Selecciona un ejercicio para consultar su estatus.</div>");
        }

        // The drawer fragment runs later, during the child's render, so it captures this local
        // list instead of reading the field that CloseDetail may already have set to null.
        var detailRows = detail;
        if (detailRows is not null) {
            content.OpenComponent<IconDrawer>(46);
            content.AddComponentParameter(47, "Title", detailTitle);
            content.AddComponentParameter(48, "Closed", EventCallback.Factory.Create(this, CloseDetail));
            content.AddComponentParameter(49, "ChildContent", (RenderFragment)(drawer => {
                drawer.OpenComponent<IconGrid<oVisorCfdiCancelados>>(50);
                drawer.AddComponentParameter(51, "Items", detailRows);
                drawer.AddComponentParameter(52, "Columns", columns);
                drawer.AddComponentParameter(53, "Busy", Busy);
                drawer.AddComponentParameter(54, "OnExport", EventCallback.Factory.Create<GridExport<oVisorCfdiCancelados>>(this, Export));
                // IconDocumentActions reports a bool; Open turns true into ".pdf" and false into
                // ".xml" for the row captured here.
                drawer.AddComponentParameter(55, "RowActions", (RenderFragment<oVisorCfdiCancelados>)(row => actions => {
                    actions.OpenComponent<IconDocumentActions>(56);
                    actions.AddComponentParameter(57, "Busy", Busy);
                    actions.AddComponentParameter(58, "Selected", EventCallback.Factory.Create<bool>(this, pdf => Open(row, pdf)));
                    actions.CloseComponent();
                }));
                drawer.CloseComponent();
            }));
            content.CloseComponent();
        }
    }

    private void BuildToolbar(RenderTreeBuilder card) {
        card.OpenComponent<CfdiStatusFilters>(15);
        card.AddComponentParameter(16, "Value", filter);
        card.AddComponentParameter(17, "Years", years);
        card.AddComponentParameter(18, "Processes", processes);
        card.AddComponentParameter(19, "Busy", Busy);
        card.AddComponentParameter(20, "Changed", EventCallback.Factory.Create<StatusFilter>(this, ChangeFilter));
        card.AddComponentParameter(21, "Consult", EventCallback.Factory.Create(this, (Func<Task>)Consult));
        card.CloseComponent();

        card.OpenElement(23, "div");
        card.AddAttribute(24, "class", "status-actions");

        card.OpenComponent<IconButton>(25);
        card.AddComponentParameter(26, "Disabled", Busy);
        card.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadYears));
        card.AddComponentParameter(28, "ChildContent", (RenderFragment)(b => b.AddContent(29, "Actualizar ejercicios")));
        card.CloseComponent();

        // The cancel button appears only while Busy, since only then can a request token be live.
        if (Busy) {
            card.OpenComponent<IconButton>(30);
            card.AddComponentParameter(31, "Variant", "danger");
            card.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            card.AddComponentParameter(33, "ChildContent", (RenderFragment)(b => b.AddContent(34, "Cancelar consulta")));
            card.CloseComponent();
        }

        if (result is not null) {
            card.OpenComponent<IconButton>(35);
            // Whole-year export stays disabled for an empty result as well as while busy.
            card.AddComponentParameter(36, "Disabled", Busy || result.Rows.Count == 0);
            card.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAll));
            card.AddComponentParameter(38, "ChildContent", (RenderFragment)(b => b.AddContent(39, "Exportar ejercicio")));
            card.CloseComponent();
        }

        card.CloseElement();
    }

    protected override async Task OnInitializedAsync() {
        if (Session.SelectedTaxpayer is not null) await LoadYears();
    }

    /// <summary>
    /// Disposes the previous source and links a new one to Lifetime.Token, so either Cancel or the
    /// end of the component's lifetime cancels the call that receives the token.
    /// </summary>
    private CancellationToken NewRequest() {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// Clears result, drawer, filter and process options before fetching, so the page never shows
    /// data from another taxpayer or year; an empty year list sets a notice instead of an error.
    /// </summary>
    private Task LoadYears() => RunAsync(async () => {
        result = null;
        detail = null;
        filter = new(0, "Vigentes", "Todos", 0);
        processes = ["Todos"];
        years = await Service.LoadYearsAsync(NewRequest());
        if (years.Count == 0) Notice = "No hay ejercicios disponibles para este contribuyente.";
    });

    /// <summary>
    /// Changes are dropped while a request runs; the process list is replaced only when year,
    /// status or period changed, so picking a different process keeps the current options and just
    /// requeries.
    /// </summary>
    private Task ChangeFilter(StatusFilter value) {
        if (Busy) return Task.CompletedTask;
        var resetProcesses = value.Year != filter.Year || value.Status != filter.Status || value.Period != filter.Period;
        filter = value;
        return Consult(resetProcesses);
    }

    private Task Consult() => Consult(false);

    /// <summary>
    /// Result is nulled first so the old summary disappears and, while Busy, the empty-state
    /// message is not shown during the query.
    /// </summary>
    private Task Consult(bool resetProcesses) => RunAsync(async () => {
        result = null;
        detail = null;
        result = await Service.QueryAsync(filter, NewRequest());
        if (resetProcesses) processes = result.Processes;
    });

    private void Cancel() => request?.Cancel();

    /// <summary>
    /// Shortcuts are off while the drawer is open: F12 queries again, Alt with Numpad1 exports the
    /// whole result, and Escape navigates to the app's base path.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) {
        if (detail is not null) return Task.CompletedTask;
        if (e.Key == "F12") return Consult();
        if (e.AltKey && e.Code == "Numpad1") return ExportAll();
        if (e.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }

    private void ShowDetail(StatusCell cell) {
        detail = result?.Detail(cell);
        // Month 0 marks the accumulated cell and titles it "Acumulado"; other months use the es-MX
        // month name, so 3 gives "marzo".
        detailTitle = $"{cell.Direction} · {cell.Effect} · {(cell.Month == 0 ? "Acumulado" : CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(cell.Month))}";
    }

    private void CloseDetail() => detail = null;

    private Task Open(oVisorCfdiCancelados row, bool pdf) => RunAsync(() =>
        Documents.OpenAsync(row, pdf ? ".pdf" : ".xml", Lifetime.Token));

    private Task Export(GridExport<oVisorCfdiCancelados> data)
        => ExportRows(data.Rows, data.Columns);

    /// <summary>
    /// Exports every row of the current result with every column key, unlike Export, which uses the
    /// rows and columns the grid passes in.
    /// </summary>
    private Task ExportAll() => result is null
        ? Task.CompletedTask
        : ExportRows(result.Rows, [..columns.Select(c => c.Key)]);

    private Task ExportRows(IReadOnlyList<oVisorCfdiCancelados> rows, IReadOnlyList<string> fields)
        => RunAsync(async () => {
            // Period 0 labels the report with the year alone; period 3 gives the year followed by
            // "-03".
            var period = filter.Period == 0 ? $"{filter.Year}" : $"{filter.Year}-{filter.Period:00}";
            var output = await Reports.ExportAsync(rows, fields, Lifetime.Token, $"Estatus {filter.Status} {period}");
            // A null path from ExportAsync is reported as a cancelled export.
            Notice = output is null ? "Exportación cancelada." : $"Reporte guardado en {output}";
        });

    /// <summary>
    /// Signals any running request before disposing its source and then the base component.
    /// </summary>
    public override void Dispose() {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Built once by reflection over the public properties of oVisorCfdiCancelados except Id, using
    /// the property name for both text arguments; values that are not IComparable become null for
    /// the grid.
    /// </summary>
    private static readonly IReadOnlyList<GridColumn<oVisorCfdiCancelados>> columns =
        [..typeof(oVisorCfdiCancelados).GetProperties()
            .Where(p => p.Name != nameof(oVisorCfdiCancelados.Id))
            .Select(p => new GridColumn<oVisorCfdiCancelados>(p.Name, p.Name,
                row => p.GetValue(row) as IComparable))];
}
