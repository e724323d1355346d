/*
 * Shows a fiscal document workspace either inline or inside its own drawer, and can stack an
 * explorer drawer and a fiscal-detail drawer above it. Each TItem is turned into a document
 * through the Document mapping. The document's UUID is looked up with CfdiExplorerService, and
 * results are cached per trimmed UUID until Close. The detail drawer can open from a workspace row
 * (OpenFiscalDetail) or from a document picked in the explorer (ShowExplorerDetail). Both paths
 * set fiscalDocument and fiscalResult together, and CloseFiscalDetail clears them together. Close
 * resets selection, cache and both drawers before notifying the parent through Closed.
 */
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace ObleNo.UI.Components;
/// <summary>Reusable fiscal reading surface.</summary>
public class FiscalDocumentExplorerDrawer<TItem> : WorkflowComponent
{
    [Parameter, EditorRequired] public Func<TItem, oVisorCfdiCancelados> Document { get; set; } = default!;
    [Parameter] public IReadOnlyList<TItem> Items { get; set; } = [];
    [Parameter] public string Title { get; set; } = "Integración CFDI";
    [Parameter] public Func<TItem, FiscalDocumentPreview>? Preview { get; set; }
    [Parameter] public RenderFragment<TItem>? PreviewContent { get; set; }
    [Parameter] public TItem? InitialSelected { get; set; }
    [Parameter] public bool Inline { get; set; }
    [Parameter] public EventCallback Closed { get; set; }
    [Inject] private DocumentService Documents { get; set; } = default!;
    [Inject] private CfdiExplorerService Explorer { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    /// <summary>
    /// Keyed by trimmed UUID and compared case-insensitively, so " abc " and "ABC" share one entry.
    /// Entries stay until Close clears them.
    /// </summary>
    private readonly Dictionary<string, CfdiExplorerResult> explorerCache = new(StringComparer.OrdinalIgnoreCase);
    private TItem? selectedItem;
    private CfdiExplorerResult? explorerResult;
    /// <summary>
    /// The detail drawer renders only while both fiscalResult and fiscalDocument are non-null.
    /// </summary>
    private CfdiExplorerResult? fiscalResult;
    private CfdiExplorerDocument? fiscalDocument;
    /// <summary>
    /// The explorer drawer needs this flag and a non-null explorerResult.
    /// </summary>
    private bool explorerOpen;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Inline mode renders the workspace at sequence 0, using 0–16. In drawer mode it renders
        // inside the drawer's content at 21, using 21–37. The explorer drawer therefore starts at
        // 38, and sequence numbers never overlap.
        if (Inline) AddWorkspace(builder, 0);
        else
        {
            builder.OpenComponent<IconDrawer>(17);
            builder.AddComponentParameter(18, "Title", Title);
            builder.AddComponentParameter(19, "Closed", EventCallback.Factory.Create(this, Close));
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => AddWorkspace(content, 21)));
            builder.CloseComponent();
        }
        // The explorer drawer is rendered after the workspace and the detail drawer after the
        // explorer, so the detail appears on top.
        if (explorerOpen && explorerResult is { } explored)
        {
            builder.OpenComponent<IconDrawer>(38);
            builder.AddComponentParameter(39, "Title", "Explorador CFDI · " + explored.Query);
            builder.AddComponentParameter(40, "Closed", EventCallback.Factory.Create(this, CloseExplorer));
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<CfdiExplorerUuidView>(42);
                content.AddComponentParameter(43, "Result", explored);
                content.AddComponentParameter(44, "Busy", Busy);
                content.AddComponentParameter(45, "SelectDocument", EventCallback.Factory.Create<CfdiExplorerDocument>(this, ShowExplorerDetail));
                content.AddComponentParameter(46, "OpenDocument", EventCallback.Factory.Create<CfdiExplorerOpenRequest>(this, OpenExplorerDocument));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        if (fiscalDocument is { } document && fiscalResult is { } fiscal)
        {
            builder.OpenComponent<IconDrawer>(47);
            builder.AddComponentParameter(48, "Title", "Detalle fiscal · " + document.Uuid);
            builder.AddComponentParameter(49, "Closed", EventCallback.Factory.Create(this, CloseFiscalDetail));
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<CfdiExplorerDetail>(51);
                content.AddComponentParameter(52, "Document", document);
                content.AddComponentParameter(53, "Result", fiscal);
                content.AddComponentParameter(54, "Busy", Busy);
                // Opening from the detail view wraps the shown document in the same request type
                // the explorer sends.
                content.AddComponentParameter(55, "OpenDocument", EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(pdf => OpenExplorerDocument(new CfdiExplorerOpenRequest(document, pdf)))));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
    /// <summary>
    /// Offsets from sequence keep the frame numbers stable whichever place the workspace is
    /// rendered in.
    /// </summary>
    private void AddWorkspace(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<WorkflowFeedback>(sequence);
        builder.AddComponentParameter(sequence + 1, "Error", Error);
        builder.AddComponentParameter(sequence + 2, "Notice", Notice);
        builder.AddComponentParameter(sequence + 3, "Busy", Busy);
        builder.CloseComponent();
        builder.OpenComponent<FiscalDocumentWorkspace<TItem>>(sequence + 5);
        builder.AddComponentParameter(sequence + 6, "Items", Items);
        builder.AddComponentParameter(sequence + 7, "Title", Title);
        builder.AddComponentParameter(sequence + 8, "Busy", Busy);
        builder.AddComponentParameter(sequence + 9, "Document", Document);
        builder.AddComponentParameter(sequence + 10, "SelectedItem", selectedItem);
        builder.AddComponentParameter(sequence + 11, "RowSelected", EventCallback.Factory.Create<TItem>(this, SelectItem));
        builder.AddComponentParameter(sequence + 12, "OpenDocument", EventCallback.Factory.Create<FiscalWorkspaceDocumentRequest<TItem>>(this, OpenDocument));
        builder.AddComponentParameter(sequence + 13, "ViewFiscalDetail", EventCallback.Factory.Create<TItem>(this, OpenFiscalDetail));
        builder.AddComponentParameter(sequence + 14, "OpenExplorer", EventCallback.Factory.Create<TItem>(this, OpenExplorer));
        builder.AddComponentParameter(sequence + 15, "Preview", Preview);
        builder.AddComponentParameter(sequence + 16, "PreviewContent", PreviewContent);
        builder.CloseComponent();
    }
    protected override void OnParametersSet()
    {
        // InitialSelected is applied only while nothing is selected, so later parameter updates do
        // not override the user's choice. After Close resets selectedItem, the next parameter set
        // applies InitialSelected again.
        if (selectedItem is null && InitialSelected is not null) selectedItem = InitialSelected;
    }
    private void SelectItem(TItem item) => selectedItem = item;
    private Task OpenDocument(FiscalWorkspaceDocumentRequest<TItem> request) => RunAsync(() => Documents.OpenAsync(Describe(request.Item), request.Pdf ? ".pdf" : ".xml", Lifetime.Token));
    private Task OpenFiscalDetail(TItem item) => RunAsync(async () =>
    {
        var document = Describe(item);
        var result = await ExplorerResult(document, Lifetime.Token);
        // When several results match the UUID case-insensitively, the one with the lowest Kind
        // wins. If none matches, the exception is thrown before either field changes, so any
        // previous detail stays as it was.
        fiscalDocument = ExactDocument(result, document.UUID) ??
                         throw new WorkflowException("El Explorador CFDI no devolvió el detalle fiscal de este UUID.");
        fiscalResult = result;
    });
    private Task OpenExplorer(TItem item) => RunAsync(async () =>
    {
        // The drawer opens only after the search completes, so a failed search leaves it closed.
        explorerResult = await ExplorerResult(Describe(item), Lifetime.Token);
        explorerOpen = true;
    });
    private async Task<CfdiExplorerResult> ExplorerResult(oVisorCfdiCancelados document, CancellationToken ct)
    {
        // Blank UUIDs are rejected before the cache is consulted.
        if (String.IsNullOrWhiteSpace(document.UUID)) throw new WorkflowException("El comprobante seleccionado no contiene UUID.");
        var uuid = document.UUID.Trim();
        if (explorerCache.TryGetValue(uuid, out var cached)) return cached;
        // Only successful results are stored, so a failed search is retried on the next request.
        var result = await Explorer.SearchAsync(CfdiExplorerSearchMode.Uuid, uuid, ct);
        explorerCache[uuid] = result;
        return result;
    }
    private static CfdiExplorerDocument? ExactDocument(CfdiExplorerResult result, string uuid) => result.Documents
        .Where(x => x.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Kind).FirstOrDefault();
    /// <summary>
    /// A missing Document mapping and a mapping that returns null both end in the same
    /// WorkflowException.
    /// </summary>
    private oVisorCfdiCancelados Describe(TItem item) => Document?.Invoke(item) ?? throw new WorkflowException("No se pudo interpretar el comprobante seleccionado.");
    private void ShowExplorerDetail(CfdiExplorerDocument document)
    {
        // Reuses the explorer's current result, because the picked document came from it.
        fiscalResult = explorerResult;
        fiscalDocument = document;
    }
    private void CloseFiscalDetail()
    {
        fiscalDocument = null;
        fiscalResult = null;
    }
    private void CloseExplorer()
    {
        explorerOpen = false;
        explorerResult = null;
        // Closing the explorer also closes any open detail drawer, even one opened from a
        // workspace row.
        CloseFiscalDetail();
    }
    private Task OpenExplorerDocument(CfdiExplorerOpenRequest request) => RunAsync(() =>
        Documents.OpenAsync(request.Document.ToDocumentRow(Session.SelectedTaxpayer?.Rfc ?? ""), request.Pdf ? ".pdf" : ".xml", Lifetime.Token));
    private Task Close()
    {
        selectedItem = default;
        explorerCache.Clear();
        CloseExplorer();
        return Closed.InvokeAsync();
    }
}
