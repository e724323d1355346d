/*
 * Turns the parent's PPD income rows into chain groups and KPI figures, tracks the selected chain
 * document, and can open a detail view or the document's XML or PDF file. A new row list rebuilds
 * both projections, resets the selection to the first chain's root and closes any open detail.
 * Picking another node also closes the detail. ShowDetail fills the detail from the node's source
 * row and Direction.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class FiscalPreClosePpdChain : WorkflowComponent
{
    private IReadOnlyList<olstVisorSATInresosPPDR>? previousRows;
    private IReadOnlyList<PpdChainGroup> chains = Array.Empty<PpdChainGroup>();
    private IReadOnlyList<DashboardKpi> kpis = Array.Empty<DashboardKpi>();
    private PpdChainDocument? selected;
    private CfdiExplorerResult? detailResult;
    private CfdiExplorerDocument? detailDocument;
    private bool detailOpen;

    [Inject]
    private DocumentService Documents { get; set; } = null!;

    [Parameter] public IReadOnlyList<olstVisorSATInresosPPDR> Rows { get; set; } = Array.Empty<olstVisorSATInresosPPDR>();
    [Parameter] public string Direction { get; set; } = string.Empty;
    [Parameter] public bool ParentBusy { get; set; }
    private bool EffectiveBusy => Busy || ParentBusy;

    protected override void OnParametersSet()
    {
        // Rows are compared by reference, so only a new list instance triggers a rebuild. A list
        // the parent changes in place keeps the old chains.
        if (ReferenceEquals(previousRows, Rows)) return;
        previousRows = Rows;
        chains = PpdDocumentChainProjector.Build(Rows);
        kpis = PpdDocumentChainProjector.Kpis(chains);
        // With no chains, the selection becomes null.
        selected = chains.FirstOrDefault()?.Root;
        CloseDetail();
    }

    private void Select(PpdChainDocument node)
    {
        selected = node;
        CloseDetail();
    }

    private void ShowDetail(PpdChainDocument node)
    {
        selected = node;
        (detailResult, detailDocument) = FiscalPreClosePpdDetail.Build(node.Source, Direction);
        detailOpen = true;
    }

    private void CloseDetail()
    {
        detailOpen = false;
        detailResult = null;
        detailDocument = null;
    }

    private oVisorCfdiCancelados Document(olstVisorSATInresosPPDR row) => PpdService.Document(row, Direction);

    private Task Open(PpdChainDocument node, bool pdf) =>
        RunAsync(() => Documents.OpenAsync(Document(node.Source), pdf ? ".pdf" : ".xml", Lifetime.Token));
}
