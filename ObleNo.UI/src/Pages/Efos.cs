/*
 * Blazor page for EFOS results. It loads parameter rows and turns them into year, month and
 * direction filter choices, then fetches one result set for the chosen filters. It renders summary
 * panels, detail grids and stacked drawers from that result. Choosing a category in a summary
 * fills the detail drawer. From the drawer, a row can open its XML or PDF, its fiscal detail, or
 * the CFDI explorer; the last two share a cache of explorer results keyed by UUID. Every filter
 * change, reload and new consultation clears the result, the drawers and that cache together, so
 * nothing from an earlier query is shown.
 */
using CalnoTia.Objetos.VisorCFDI;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/visores/efos")]
public class Efos : WorkflowComponent
{
    /// <summary>
    /// Each injected property is set by the framework before OnInitializedAsync runs; the null!
    /// initializers only silence nullability warnings.
    /// </summary>
    [Inject] private DesktopSession Session { get; set; } = null!;
    [Inject] private FiscalViewerService Service { get; set; } = null!;
    [Inject] private CfdiExplorerService Explorer { get; set; } = null!;
    [Inject] private DocumentService Documents { get; set; } = null!;
    [Inject] private GridReportService Reports { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Rows from the parameters service; their Ejercicio, Periodo and Tipo values are the only
    /// source for the year, month and direction choices.
    /// </summary>
    private IReadOnlyList<oVisorEfosP> parameters = [];
    private IReadOnlyList<int> years = [], months = [];
    private IReadOnlyList<string> directions = [];
    private int year = -1, month;
    private string direction = "";
    private lstVisorEfos? result;
    private IReadOnlyList<oVisorEfosD>? detail;
    private oVisorEfosD? selectedEfos;
    /// <summary>
    /// explorerResult feeds the explorer drawer. fiscalResult is paired with fiscalDocument, and
    /// the fiscal detail drawer is drawn only while both are non-null.
    /// </summary>
    private CfdiExplorerResult? explorerResult, fiscalResult;
    private CfdiExplorerDocument? fiscalDocument;
    private bool explorerOpen;
    /// <summary>
    /// Token source for the latest service call; Cancel and Dispose act on this source only.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Explorer results keyed by UUID, ignoring case. The cache is cleared whenever the result set
    /// changes, so its entries always belong to the current consultation.
    /// </summary>
    private readonly Dictionary<string, CfdiExplorerResult> explorerCache =
        new(StringComparer.OrdinalIgnoreCase);
    private string reportTitle = "EFOS", detailTitle = "";

    protected override async Task OnInitializedAsync()
    {
        // Parameters are fetched only when a taxpayer is already selected in the session.
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    private CancellationToken NewRequest()
    {
        // Each call replaces the previous source with a new one linked to the component Lifetime,
        // so ending the page also cancels the newest request.
        request?.Dispose(); request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task Load() => RunAsync(async () =>
    {
        // Load resets results, drawers, cache and all filter state before fetching, so choices
        // from an earlier parameter set cannot survive the reload.
        result = null; detail = null; selectedEfos = null; CloseExplorer(); explorerCache.Clear();
        year = -1; month = 0; direction = ""; years = []; months = []; directions = [];
        parameters = await Service.EfosParametersAsync(NewRequest());
        // Distinct keeps the first-seen order. Non-positive years are dropped; for example,
        // Ejercicio values 2023, 0, 2023, 2022 give the choices [2023, 2022].
        years = parameters.Select(x => x.Ejercicio).Where(x => x > 0).Distinct().ToArray();
        directions = parameters.Select(x => x.Tipo).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
        // An empty parameter list is reported as a notice rather than an error.
        if (parameters.Count == 0) Notice = "No hay parámetros disponibles.";
    });

    private void ChangeDirection(string value)
    {
        // Filter changes are ignored while an operation is running, so a pending result cannot be
        // paired with different filters.
        if (Busy) return;
        direction = value; ResetResult();
    }

    private void ChangeYear(int value)
    {
        if (Busy) return;
        year = value; month = 0;
        // Months come only from rows of the chosen year and must be between 1 and 12. For example,
        // periods 0, 3, 3 and 13 give [3]. Month resets to 0 first.
        months = parameters.Where(x => x.Ejercicio == year).Select(x => x.Periodo)
            .Where(x => x is >= 1 and <= 12).Distinct().ToArray();
        ResetResult();
    }

    private void ChangeMonth(int value)
    {
        if (Busy) return;
        month = value; ResetResult();
    }

    private Task Consult() => RunAsync(async () =>
    {
        result = null; detail = null; selectedEfos = null; CloseExplorer(); explorerCache.Clear();
        // Results are cleared before the call, so a failed or cancelled query leaves no previous
        // data on screen.
        result = await Service.EfosAsync(direction, year, month, NewRequest());
        reportTitle = $"EFOS {direction} · {(year == 0 ? "Todo" : (object)year)} · {(month == 0 ? "Todo" : (object)month)}";
    });

    private void Show(bool daily, string category)
    {
        // Summary selections are ignored until a consultation has produced a result.
        if (result is null) return;
        selectedEfos = null; CloseExplorer();
        // The detail rows are built from the current result, the daily or accumulated flag and the
        // category. An empty category is titled as all situations.
        detail = FiscalViewerDetails.Efos(result, daily, category);
        detailTitle = (daily ? "Diario" : "Acumulado") + " · " +
            (category == "" ? "Todas las situaciones" : category);
    }

    private void CloseDetail() { detail = null; selectedEfos = null; CloseExplorer(); }
    /// <summary>
    /// Cancel only signals the latest token source; Busy and the notices are left to RunAsync.
    /// </summary>
    private void Cancel() => request?.Cancel();
    private oVisorCfdiCancelados DescribeDocument(oVisorEfosD row)
        => FiscalViewerDetails.Document(row, direction);

    private void SelectEfos(oVisorEfosD row) => selectedEfos = row;

    private Task OpenEfosDocument(FiscalWorkspaceDocumentRequest<oVisorEfosD> request) =>
        RunAsync(() => Documents.OpenAsync(DescribeDocument(request.Item), request.Pdf ? ".pdf" : ".xml", Lifetime.Token));

    private Task OpenFiscalDetail(oVisorEfosD row) => RunAsync(async () =>
    {
        // The explorer result may come from the cache, in which case no search is made.
        CfdiExplorerResult explored = await ExplorerResult(row, NewRequest());
        // A result without a document for this exact UUID raises a WorkflowException. fiscalResult
        // is assigned only after the document is found, so the drawer never opens half set.
        fiscalDocument = ExactDocument(explored, row.UUID) ??
            throw new WorkflowException("El Explorador CFDI no devolvió el detalle fiscal de este UUID.");
        fiscalResult = explored;
    });

    private Task OpenExplorer(oVisorEfosD row) => RunAsync(async () =>
    {
        // explorerOpen is set only after the search succeeds; on failure the drawer stays closed.
        explorerResult = await ExplorerResult(row, NewRequest()); explorerOpen = true;
    });

    private async Task<CfdiExplorerResult> ExplorerResult(oVisorEfosD row, CancellationToken ct)
    {
        // A row without a UUID cannot be searched, so it fails before the cache or service is
        // used.
        if (string.IsNullOrWhiteSpace(row.UUID))
            throw new WorkflowException("El comprobante seleccionado no contiene UUID.");
        // A failed search throws before the assignment below, so failures are never cached and a
        // later attempt searches again.
        if (explorerCache.TryGetValue(row.UUID, out CfdiExplorerResult? cached)) return cached;
        CfdiExplorerResult found = await Explorer.SearchAsync(CfdiExplorerSearchMode.Uuid, row.UUID, ct);
        explorerCache[row.UUID] = found;
        return found;
    }

    private static CfdiExplorerDocument? ExactDocument(CfdiExplorerResult result, string uuid) =>
        result.Documents.Where(x => x.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Kind).FirstOrDefault();

    private void ShowExplorerDetail(CfdiExplorerDocument document)
    {
        // A document chosen inside the explorer uses the explorer's result as the fiscal context,
        // so the fiscal detail drawer opens on top of the explorer.
        fiscalResult = explorerResult; fiscalDocument = document;
    }

    private void CloseFiscalDetail() { fiscalDocument = null; fiscalResult = null; }
    private void CloseExplorer()
    {
        // Closing the explorer also closes any fiscal detail drawer, since that drawer may depend
        // on the explorer result.
        explorerOpen = false; explorerResult = null; CloseFiscalDetail();
    }

    private Task OpenExplorerDocument(CfdiExplorerOpenRequest request) =>
        RunAsync(() => Documents.OpenAsync(
            request.Document.ToDocumentRow(Session.SelectedTaxpayer?.Rfc ?? ""),
            request.Pdf ? ".pdf" : ".xml", Lifetime.Token));

    private void ResetResult()
    {
        // Unlike Load, this keeps the parameters and filter choices and clears only the
        // consultation output.
        result = null; detail = null; selectedEfos = null; explorerCache.Clear(); CloseExplorer();
    }

    private Task HandleKey(KeyboardEventArgs e)
    {
        // Keyboard shortcuts are disabled while the detail drawer is open.
        if (detail is not null) return Task.CompletedTask;
        if (e.Key == "F12") return Consult();
        // Escape does not return, so an Alt combination pressed with it still reaches the export
        // switch below.
        if (e.Key == "Escape") Navigation.NavigateTo("");
        // e.Code is the physical key, so Alt+Numpad1, 2 and 3 export the accumulated, detail and
        // daily lists of the current result.
        if (e.AltKey && result is not null)
            return e.Code switch
            {
                "Numpad1" => Export(result.lstEfosAcumDetalle,"Acumulado"),
                "Numpad2" => Export(result.lstEfosAcumD,"Detalle"),
                "Numpad3" => Export(result.lstEfosAcumDiarioD,"Diario"),
                _ => Task.CompletedTask
            };
        return Task.CompletedTask;
    }

    private Task Export<T>(IReadOnlyList<T> rows,string title)
        => RunAsync(async () =>
        {
            // Column names are the public property names of T, read by reflection. A null file
            // name means the user cancelled saving.
            string? file = await Reports.ExportAsync(rows,
                typeof(T).GetProperties().Select(p=>p.Name).ToArray(),
                reportTitle+" "+title, Lifetime.Token);
            Notice = file is null ? "Exportación cancelada." : "Reporte guardado en "+file;
        });

    public override void Dispose()
    {
        // The request is cancelled and disposed before the base component releases its own
        // resources.
        request?.Cancel(); request?.Dispose(); base.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The keydown handler sits on the outer div, so shortcuts work from any focused element
        // inside the page.
        builder.AddAttribute(1, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(3);
        builder.AddComponentParameter(4, "Title", "Visor EFOS");
        builder.AddComponentParameter(5, "Description",
            "Consulta los acumulados, publicaciones y comprobantes asociados a cada situación.");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(7);
            // The page content is nested in SessionGate; only the drawers below are rendered
            // outside it.
            page.AddAttribute(8, "ChildContent", (RenderFragment)BuildContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        // The explorer and fiscal detail drawers are siblings after the page. The fiscal drawer
        // comes last, so it stacks above the explorer when both are open.
        if (explorerOpen && explorerResult is { } explored) BuildExplorer(builder, explored);
        if (fiscalDocument is { } document && fiscalResult is { } fiscal) BuildFiscalDetail(builder, document, fiscal);
        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder content)
    {
        content.OpenComponent<WorkflowFeedback>(9);
        content.AddComponentParameter(10, "Error", Error);
        content.AddComponentParameter(11, "Notice", Notice);
        content.AddComponentParameter(12, "Busy", Busy);
        content.CloseComponent();
        content.OpenComponent<IconCard>(14);
        content.AddAttribute(15, "ChildContent", (RenderFragment)BuildFilters);
        content.CloseComponent();
        // The empty-state hint is hidden while busy, so it does not appear during the first query.
        if (result is { } current) BuildResult(content, current);
        else if (!Busy)
            content.AddMarkupContent(83, "<p class=\"grid-empty\">Selecciona los filtros para consultar EFOS.</p>");
        if (detail is { } detailRows) BuildDetail(content, detailRows);
    }

    private void BuildFilters(RenderTreeBuilder filters)
    {
        filters.OpenComponent<FiscalPeriodFilters>(16);
        filters.AddComponentParameter(17, "Years", years);
        filters.AddComponentParameter(18, "Months", months);
        filters.AddComponentParameter(19, "Directions", directions);
        filters.AddComponentParameter(20, "Direction", direction);
        filters.AddComponentParameter(21, "DirectionChanged", EventCallback.Factory.Create<string>(this, ChangeDirection));
        filters.AddComponentParameter(22, "Year", year);
        filters.AddComponentParameter(23, "Month", month);
        filters.AddComponentParameter(24, "AllYears", true);
        filters.AddComponentParameter(25, "YearChanged", EventCallback.Factory.Create<int>(this, ChangeYear));
        filters.AddComponentParameter(26, "MonthChanged", EventCallback.Factory.Create<int>(this, ChangeMonth));
        filters.AddComponentParameter(27, "Busy", Busy);
        filters.AddComponentParameter(28, "Consult", EventCallback.Factory.Create(this, Consult));
        filters.CloseComponent();
        filters.OpenElement(30, "div");
        filters.AddAttribute(31, "class", "status-actions");
        filters.OpenComponent<IconButton>(33);
        filters.AddComponentParameter(34, "Disabled", Busy);
        // The refresh button reruns Load, which also resets every filter.
        filters.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        filters.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37, "Actualizar parámetros")));
        filters.CloseComponent();
        // The cancel button exists only while an operation is running.
        if (Busy)
        {
            filters.OpenComponent<IconButton>(38);
            filters.AddComponentParameter(39, "Variant", "danger");
            filters.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            filters.AddAttribute(41, "ChildContent", (RenderFragment)(text => text.AddContent(42, "Cancelar consulta")));
            filters.CloseComponent();
        }
        filters.CloseElement();
    }

    private void BuildResult(RenderTreeBuilder content, lstVisorEfos current)
    {
        content.OpenElement(43, "div");
        content.AddAttribute(44, "class", "fiscal-summary-grid");
        // Selecting in the "Acumulado" summary shows non-daily detail; the "Reporte diario"
        // summary below shows daily detail.
        content.OpenComponent<EfosSummary>(46);
        content.AddComponentParameter(47, "Title", "Acumulado");
        content.AddComponentParameter(48, "Rows", current.lstEfosAcum);
        content.AddComponentParameter(49, "Busy", Busy);
        content.AddComponentParameter(50, "Selected",
            EventCallback.Factory.Create<string>(this, category => Show(false, category)));
        content.CloseComponent();
        content.OpenComponent<EfosSummary>(52);
        content.AddComponentParameter(53, "Title", "Reporte diario");
        content.AddComponentParameter(54, "Rows", current.lstEfosAcumDiario);
        content.AddComponentParameter(55, "Busy", Busy);
        content.AddComponentParameter(56, "Selected",
            EventCallback.Factory.Create<string>(this, category => Show(true, category)));
        content.CloseComponent();
        content.CloseElement();

        content.OpenComponent<IconCard>(58);
        content.AddComponentParameter(59, "Title", "Contribuyentes y publicaciones");
        content.AddComponentParameter(60, "Class", "efos-detail-card");
        content.AddAttribute(61, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FiscalDetailGrid<oVisorEfosAcumD>>(62);
            // This grid gets no Document function, unlike the comprobante grids below.
            card.AddComponentParameter(63, "Items", current.lstEfosAcumDetalle);
            card.AddComponentParameter(64, "Title", reportTitle + " Acumulado");
            card.CloseComponent();
        }));
        content.CloseComponent();

        // Both full comprobante lists sit in collapsible details elements and use DescribeDocument
        // to describe each row's document.
        content.OpenElement(66, "details");
        content.AddAttribute(67, "class", "fiscal-extra");
        content.AddMarkupContent(69, "<summary>Todos los comprobantes del acumulado</summary>");
        content.OpenComponent<FiscalDetailGrid<oVisorEfosD>>(70);
        content.AddComponentParameter(71, "Items", current.lstEfosAcumD);
        content.AddComponentParameter(72, "Title", reportTitle + " Detalle");
        content.AddComponentParameter(73, "Document", (Func<oVisorEfosD, oVisorCfdiCancelados>)DescribeDocument);
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(75, "details");
        content.AddAttribute(76, "class", "fiscal-extra");
        content.AddMarkupContent(78, "<summary>Todos los comprobantes del reporte diario</summary>");
        content.OpenComponent<FiscalDetailGrid<oVisorEfosD>>(79);
        content.AddComponentParameter(80, "Items", current.lstEfosAcumDiarioD);
        content.AddComponentParameter(81, "Title", reportTitle + " Diario");
        content.AddComponentParameter(82, "Document", (Func<oVisorEfosD, oVisorCfdiCancelados>)DescribeDocument);
        content.CloseComponent();
        content.CloseElement();
    }

    private void BuildDetail(RenderTreeBuilder content, IReadOnlyList<oVisorEfosD> detailRows)
    {
        content.OpenComponent<IconDrawer>(84);
        content.AddComponentParameter(85, "Title", detailTitle);
        content.AddComponentParameter(86, "Closed", EventCallback.Factory.Create(this, CloseDetail));
        content.AddAttribute(87, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<FiscalDocumentWorkspace<oVisorEfosD>>(88);
            drawer.AddComponentParameter(89, "Items", detailRows);
            drawer.AddComponentParameter(90, "Title", reportTitle + " " + detailTitle);
            drawer.AddComponentParameter(91, "Busy", Busy);
            drawer.AddComponentParameter(92, "Document", (Func<oVisorEfosD, oVisorCfdiCancelados>)DescribeDocument);
            // The workspace reports row changes through RowSelected; the page keeps the selection
            // in selectedEfos and passes it back.
            drawer.AddComponentParameter(93, "SelectedItem", selectedEfos);
            drawer.AddComponentParameter(94, "RowSelected", EventCallback.Factory.Create<oVisorEfosD>(this, SelectEfos));
            drawer.AddComponentParameter(95, "OpenDocument",
                EventCallback.Factory.Create<FiscalWorkspaceDocumentRequest<oVisorEfosD>>(this, OpenEfosDocument));
            drawer.AddComponentParameter(96, "ViewFiscalDetail", EventCallback.Factory.Create<oVisorEfosD>(this, OpenFiscalDetail));
            drawer.AddComponentParameter(97, "OpenExplorer", EventCallback.Factory.Create<oVisorEfosD>(this, OpenExplorer));
            drawer.AddAttribute(98, "PreviewContent", (RenderFragment<oVisorEfosD>)(row => preview =>
            {
                preview.OpenElement(99, "section");
                preview.AddAttribute(100, "class", "efos-preview-context");
                preview.AddMarkupContent(102, "<span>SITUACIÓN EFOS</span>");
                preview.OpenElement(103, "strong");
                preview.AddContent(105, row.Situacion);
                preview.CloseElement();
                preview.OpenElement(106, "small");
                preview.AddContent(108, "Publicación: ");
                // A blank publication date is shown as an em dash rather than left empty.
                preview.AddContent(109, string.IsNullOrWhiteSpace(row.FechaPublicacion) ? "—" : row.FechaPublicacion);
                preview.CloseElement();
                preview.CloseElement();
            }));
            drawer.CloseComponent();
        }));
        content.CloseComponent();
    }

    private void BuildExplorer(RenderTreeBuilder builder, CfdiExplorerResult explored)
    {
        builder.OpenComponent<IconDrawer>(110);
        builder.AddComponentParameter(111, "Title", "Explorador CFDI · " + explored.Query);
        builder.AddComponentParameter(112, "Closed", EventCallback.Factory.Create(this, CloseExplorer));
        builder.AddAttribute(113, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<CfdiExplorerUuidView>(114);
            drawer.AddComponentParameter(115, "Result", explored);
            drawer.AddComponentParameter(116, "Busy", Busy);
            drawer.AddComponentParameter(117, "SelectDocument",
                EventCallback.Factory.Create<CfdiExplorerDocument>(this, ShowExplorerDetail));
            drawer.AddComponentParameter(118, "OpenDocument",
                EventCallback.Factory.Create<CfdiExplorerOpenRequest>(this, OpenExplorerDocument));
            drawer.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildFiscalDetail(RenderTreeBuilder builder, CfdiExplorerDocument document, CfdiExplorerResult fiscal)
    {
        builder.OpenComponent<IconDrawer>(119);
        builder.AddComponentParameter(120, "Title", "Detalle fiscal · " + document.Uuid);
        builder.AddComponentParameter(121, "Closed", EventCallback.Factory.Create(this, CloseFiscalDetail));
        builder.AddAttribute(122, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<CfdiExplorerDetail>(123);
            drawer.AddComponentParameter(124, "Document", document);
            drawer.AddComponentParameter(125, "Result", fiscal);
            drawer.AddComponentParameter(126, "Busy", Busy);
            drawer.AddComponentParameter(127, "OpenDocument",
                EventCallback.Factory.Create<bool>(this, pdf => OpenExplorerDocument(new CfdiExplorerOpenRequest(document, pdf))));
            drawer.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
