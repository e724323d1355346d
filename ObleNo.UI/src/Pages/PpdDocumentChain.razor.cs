/*
 * Blazor page that builds PPD document chains for the selected taxpayer and reconciles each
 * chain's invoice, credit notes and payment complements. Load fetches the query options, and
 * Consult runs the query and projects its rows into chains. ApplyViewFilter narrows the chains and
 * derives the summaries, KPIs and selection from the visible set. LoadFiscalContext then fetches
 * the fiscal explorer data for the selected node and caches it by UUID. Each operation takes a
 * fresh cancellation token from NewRequest, so Cancel and Dispose reach only the newest operation.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/integraciones/ppd-cadena")]
public class PpdDocumentChain : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private GridReportService Reports { get; set; } = null!;
    [Inject] private DocumentService Documents { get; set; } = null!;
    [Inject] private CfdiExplorerService Explorer { get; set; } = null!;
    [Inject] private PpdService Service { get; set; } = null!;
    [Inject] private Application.Access.DesktopSession Session { get; set; } = null!;
    /// <summary>
    /// Stays at this default until Load replaces it with the options the service returns.
    /// </summary>
    private PpdOptions options = new(new());
    private PpdFilter queryFilter = new("", 0, "", null, null, 0);
    private PpdChainFilter viewFilter = new("", "Todos");
    private PpdResult? result;
    /// <summary>
    /// Holds every chain from the last query; visibleChains is the subset that passes viewFilter.
    /// </summary>
    private IReadOnlyList<PpdChainGroup> chains = Array.Empty<PpdChainGroup>();
    private IReadOnlyList<PpdChainGroup> visibleChains = Array.Empty<PpdChainGroup>();
    /// <summary>
    /// Summaries and KPIs are rebuilt from visibleChains only, so the export and the KPI cards
    /// follow the view filter, not the full query.
    /// </summary>
    private IReadOnlyList<PpdChainSummary> summaries = Array.Empty<PpdChainSummary>();
    private IReadOnlyList<DashboardKpi> kpis = Array.Empty<DashboardKpi>();
    private PpdChainDocument? selected;
    private CfdiExplorerResult? selectedFiscalResult;
    private CfdiExplorerDocument? selectedFiscalDocument;
    private bool fiscalDetailOpen;
    /// <summary>
    /// The cache is keyed by UUID, ignoring case. An entry whose matched document is null is still
    /// stored, so a UUID with no explorer match is not searched again until ResetResults clears the
    /// cache.
    /// </summary>
    private readonly Dictionary<string, (CfdiExplorerResult Result, CfdiExplorerDocument? Document)> fiscalContext = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only UUIDs whose matched document has a non-blank risk; the timeline receives the
    /// whole map.
    /// </summary>
    private readonly Dictionary<string, string> fiscalRisks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only one source is tracked at a time; NewRequest replaces it for every operation.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Column headers passed with the summaries to the grid export.
    /// </summary>
    private static readonly string[] SummaryColumns = ["UUID", "Serie", "Folio", "Estado", "Factura", "Egresos", "Pagos", "Saldo", "Documentos"];

    protected override async Task OnInitializedAsync()
    {
        // With no taxpayer selected nothing loads, and BuildContent shows the prompt because
        // result is null.
        if (Session.SelectedTaxpayer != null)
            await Load();
    }

    /// <summary>
    /// Disposes the previous source without cancelling it. The new source is linked to
    /// Lifetime.Token, so it is cancelled either by Cancel or by the base component's lifetime
    /// token.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task Load() => RunAsync(async () =>
    {
        // Clears chains, selection and both fiscal caches, so data from an earlier load is not
        // shown or reused.
        ResetResults();
        queryFilter = new PpdFilter("", 0, "", null, null, 0);
        options = await Service.LoadAsync(NewRequest());
        // The notice appears only when neither "Emitidos" nor "Recibidos" has any year.
        if (options.Years("Emitidos").Count == 0 && options.Years("Recibidos").Count == 0)
            Notice = "No hay ejercicios PPD disponibles para este contribuyente.";
    });

    private void ChangeQueryFilter(PpdFilter value)
    {
        // Edits that arrive while an operation is busy are dropped, so queryFilter keeps the
        // values that operation started with.
        if (!Busy)
            queryFilter = value;
    }

    private Task Consult() => RunAsync(async () =>
    {
        CloseDetail();
        // The query and the fiscal lookup share one token, so a single Cancel stops both.
        var token = NewRequest();
        result = await Service.QueryAsync(queryFilter, options, token);
        chains = PpdDocumentChainProjector.Build(result.Rows);
        // The view filter goes back to its default, so chains from the new query are not hidden by
        // the previous view choice.
        viewFilter = new PpdChainFilter("", "Todos");
        ApplyViewFilter();
        // ApplyViewFilter has already chosen selected: the previous node if its key is still
        // visible, otherwise the first chain's root, or null.
        await LoadFiscalContext(selected, token);
        // N0 adds digit grouping with no decimals; with 1234 chains the count reads as "1,234"
        // under a comma-grouping culture.
        Notice = chains.Count == 0 ? "La consulta no devolvió relaciones PPD para construir cadenas."
            : $"Se construyeron {chains.Count:N0} cadenas documentales.";
    });

    private Task ChangeViewFilter(PpdChainFilter value) => RunAsync(async () =>
    {
        viewFilter = value;
        ApplyViewFilter();
        await LoadFiscalContext(selected, NewRequest());
    });

    private void ApplyViewFilter()
    {
        visibleChains = PpdDocumentChainProjector.Filter(chains, viewFilter);
        summaries = PpdDocumentChainProjector.Summaries(visibleChains);
        kpis = PpdDocumentChainProjector.Kpis(visibleChains);
        // If the selected key is found in no visible chain's nodes, the selection moves to the
        // first visible chain's root. With no visible chains it becomes null, and the inspector
        // gets no node.
        if (selected == null || !visibleChains.Any(x => x.Nodes.Any(n => n.Key == selected.Key)))
            selected = visibleChains.FirstOrDefault()?.Root;
    }

    private Task Select(PpdChainDocument node) => RunAsync(async () =>
    {
        selected = node;
        // Any open fiscal drawer is closed, so it never shows details of the previously selected
        // document.
        fiscalDetailOpen = false;
        await LoadFiscalContext(node, NewRequest());
    });

    private Task Open(PpdChainDocument node, bool pdf) => RunAsync(()
        => Documents.OpenAsync(Document(node.Source), pdf ? ".pdf" : ".xml", NewRequest()));

    private Task ShowDetail(PpdChainDocument node) => RunAsync(async () =>
    {
        selected = node;
        await LoadFiscalContext(node, NewRequest());
        // The drawer opens only when LoadFiscalContext found a document for the node; otherwise
        // only the notice changes.
        if (selectedFiscalDocument == null)
        {
            Notice = "No se encontró información fiscal para el CFDI seleccionado.";
            return;
        }
        fiscalDetailOpen = true;
    });

    private void CloseDetail()
    {
        fiscalDetailOpen = false;
    }

    private string SelectedFiscalRisk => selectedFiscalDocument?.Risk ?? "";

    private async Task LoadFiscalContext(PpdChainDocument? node, CancellationToken token)
    {
        // Clears the displayed fiscal data first, so a null node or a changed selection leaves
        // nothing stale on screen.
        selectedFiscalResult = null;
        selectedFiscalDocument = null;
        if (node == null)
            return;
        if (!fiscalContext.TryGetValue(node.Source.UUID, out var context))
        {
            var loaded = await Explorer.SearchAsync(CfdiExplorerSearchMode.Uuid, node.Source.UUID, token);
            // Prefers a document whose UUID and effect both match the node; otherwise it takes the
            // first with a matching UUID. For example, two results with the same UUID but
            // different effects resolve to the one matching node.Effect, and no UUID match gives
            // null.
            var document = loaded.Documents.FirstOrDefault(x => x.Uuid.Equals(node.Source.UUID, StringComparison.OrdinalIgnoreCase)
                && x.Effect == node.Effect)
                ?? loaded.Documents.FirstOrDefault(x => x.Uuid.Equals(node.Source.UUID, StringComparison.OrdinalIgnoreCase));
            context = (loaded, document);
            fiscalContext[node.Source.UUID] = context;
            if (!string.IsNullOrWhiteSpace(document?.Risk))
                fiscalRisks[node.Source.UUID] = document.Risk;
        }
        // The context stays cached, but it is shown only if the node is still the current
        // selection. Otherwise a late answer for one node would overwrite another node's details.
        if (selected?.Key != node.Key)
            return;
        selectedFiscalResult = context.Result;
        selectedFiscalDocument = context.Document;
    }

    private Task OpenFiscalDocument(CfdiExplorerOpenRequest request) => RunAsync(()
        => Documents.OpenAsync(request.Document.ToDocumentRow(Session.SelectedTaxpayer?.Rfc ?? ""), request.Pdf ? ".pdf" : ".xml", NewRequest()));

    private oVisorCfdiCancelados Document(olstVisorSATInresosPPDR row)
        => PpdService.Document(row, result?.Filter.Direction ?? queryFilter.Direction);

    private Task Export() => RunAsync(async () =>
    {
        // The export title uses the current queryFilter's direction and year.
        var path = await Reports.ExportAsync(summaries, SummaryColumns,
            $"Cadena documental PPD {queryFilter.Direction} {queryFilter.Year}", NewRequest());
        // A null path from the export service is treated as a cancelled export.
        Notice = path == null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    private void Cancel()
    {
        // Signals only the latest token source. The notice is set even when no operation is
        // running.
        request?.Cancel();
        Notice = "Operación cancelada.";
    }

    private void ResetResults()
    {
        CloseDetail();
        result = null;
        chains = Array.Empty<PpdChainGroup>();
        visibleChains = Array.Empty<PpdChainGroup>();
        summaries = Array.Empty<PpdChainSummary>();
        kpis = Array.Empty<DashboardKpi>();
        selected = null;
        selectedFiscalResult = null;
        selectedFiscalDocument = null;
        fiscalDetailOpen = false;
        fiscalContext.Clear();
        fiscalRisks.Clear();
    }

    private Task HandleKey(KeyboardEventArgs args)
    {
        if (args.Key == "F12") return Consult();
        // Escape navigates to the empty relative URI, which the navigation manager resolves
        // against the base URI.
        if (args.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }

    public override void Dispose()
    {
        // Cancels before disposing, so any pending operation observes cancellation before the
        // source goes away.
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ppd-chain-page");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        // The page content renders inside SessionGate's child content, while the fiscal drawer is
        // added after IconPage within the same root div.
        builder.OpenComponent<IconPage>(4);
        builder.AddComponentParameter(5, "Title", "Cadena documental PPD");
        builder.AddComponentParameter(6, "Description", "Sigue la factura, sus notas de crédito y complementos de pago en una sola conciliación documental.");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(8);
            page.AddAttribute(9, "ChildContent", (RenderFragment)BuildContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        // Appended after the page content, and only when BuildFiscalDetail's conditions hold.
        BuildFiscalDetail(builder);
        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder content)
    {
        content.OpenComponent<WorkflowFeedback>(0);
        content.AddComponentParameter(1, "Error", Error);
        content.AddComponentParameter(2, "Notice", Notice);
        content.AddComponentParameter(3, "Busy", Busy);
        content.CloseComponent();

        content.OpenComponent<PpdFilters>(4);
        content.AddComponentParameter(5, "Options", options);
        content.AddComponentParameter(6, "Filter", queryFilter);
        content.AddComponentParameter(7, "Busy", Busy);
        content.AddComponentParameter(8, "Changed", EventCallback.Factory.Create<PpdFilter>(this, ChangeQueryFilter));
        content.AddComponentParameter(9, "Consult", EventCallback.Factory.Create(this, Consult));
        content.CloseComponent();

        content.OpenElement(10, "div");
        content.AddAttribute(11, "class", "status-actions");
        content.OpenComponent<IconButton>(12);
        content.AddComponentParameter(13, "Disabled", Busy);
        content.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        content.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "Actualizar parámetros")));
        content.CloseComponent();
        // The cancel button exists only while Busy is true; it cancels through the current
        // request's token source.
        if (Busy)
        {
            content.OpenComponent<IconButton>(17);
            content.AddComponentParameter(18, "Variant", "danger");
            content.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            content.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Cancelar")));
            content.CloseComponent();
        }
        content.CloseElement();

        // The workspace appears once any query result exists, even an empty one. The prompt shows
        // only when there is no result and nothing is running.
        if (result != null)
            BuildChainWorkspace(content);
        else if (!Busy)
            content.AddMarkupContent(22, "<p class=\"grid-empty\">Selecciona tipo de consulta, ejercicio y período para construir las cadenas PPD.</p>");
    }

    private void BuildChainWorkspace(RenderTreeBuilder content)
    {
        // Receives both counts, so the filter bar can compare visible chains with the full query.
        content.OpenComponent<PpdChainFilters>(0);
        content.AddComponentParameter(1, "Filter", viewFilter);
        content.AddComponentParameter(2, "Busy", Busy);
        content.AddComponentParameter(3, "TotalCount", chains.Count);
        content.AddComponentParameter(4, "VisibleCount", visibleChains.Count);
        content.AddComponentParameter(5, "Changed", EventCallback.Factory.Create<PpdChainFilter>(this, ChangeViewFilter));
        content.CloseComponent();

        content.OpenComponent<PpdChainKpis>(6);
        content.AddComponentParameter(7, "Items", kpis);
        content.CloseComponent();

        content.OpenElement(8, "div");
        content.AddAttribute(9, "class", "ppd-chain-workspace");
        content.OpenComponent<PpdChainTimeline>(10);
        content.AddComponentParameter(11, "Chains", visibleChains);
        content.AddComponentParameter(12, "SelectedKey", selected?.Key);
        content.AddComponentParameter(13, "FiscalRisks", fiscalRisks);
        content.AddComponentParameter(14, "Selected", EventCallback.Factory.Create<PpdChainDocument>(this, Select));
        content.CloseComponent();
        content.OpenComponent<PpdChainInspector>(15);
        content.AddComponentParameter(16, "Node", selected);
        content.AddComponentParameter(17, "Busy", Busy);
        content.AddComponentParameter(18, "FiscalRisk", SelectedFiscalRisk);
        // Both open callbacks reuse Open and differ only in the extension flag they pass.
        content.AddComponentParameter(19, "OpenXml", EventCallback.Factory.Create<PpdChainDocument>(this, node => Open(node, false)));
        content.AddComponentParameter(20, "OpenPdf", EventCallback.Factory.Create<PpdChainDocument>(this, node => Open(node, true)));
        content.AddComponentParameter(21, "ShowDetail", EventCallback.Factory.Create<PpdChainDocument>(this, ShowDetail));
        content.CloseComponent();
        content.CloseElement();

        content.OpenComponent<PpdChainReconciliation>(22);
        content.AddComponentParameter(23, "Rows", summaries);
        content.AddComponentParameter(24, "Busy", Busy);
        content.AddComponentParameter(25, "Export", EventCallback.Factory.Create(this, Export));
        content.CloseComponent();
    }

    private void BuildFiscalDetail(RenderTreeBuilder builder)
    {
        // Returns unless the drawer flag is set and both the document and the result are present.
        // The pattern variables give the lambdas below stable references to those values.
        if (!fiscalDetailOpen || selectedFiscalDocument is not { } detail || selectedFiscalResult is not { } detailResult)
            return;
        // Sequence numbers start at 100 so they stay distinct from the numbers BuildRenderTree
        // already used in the same builder.
        builder.OpenComponent<IconDrawer>(100);
        builder.AddComponentParameter(101, "Title", "Detalle fiscal · " + detail.Uuid);
        builder.AddComponentParameter(102, "Closed", EventCallback.Factory.Create(this, CloseDetail));
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(drawer =>
        {
            drawer.OpenComponent<CfdiExplorerDetail>(104);
            drawer.AddComponentParameter(105, "Document", detail);
            drawer.AddComponentParameter(106, "Result", detailResult);
            drawer.AddComponentParameter(107, "Busy", Busy);
            // The drawer's boolean is the PDF flag, wrapped with the displayed document into an
            // open request.
            drawer.AddComponentParameter(108, "OpenDocument", EventCallback.Factory.Create<bool>(this, pdf => OpenFiscalDocument(new CfdiExplorerOpenRequest(detail, pdf))));
            drawer.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
