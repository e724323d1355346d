/*
 * Renders the evidence for one fiscal pre-close check as a Blazor component built by hand in
 * BuildRenderTree. The check's Id decides which lists from Data appear. Each list is shown in a
 * FiscalDocumentExplorerDrawer with a function that maps its rows to the shared cancellation-row
 * shape. For nonconforming checks, a risk chain built from Data in OnParametersSet is shown, and
 * choosing a document in it sets selectedRiskDocument, which opens a detail drawer at the end of
 * the tree. For PPD checks, evidence rows are also grouped into document chains by their root
 * UUID.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class FiscalPreCloseEvidenceView : WorkflowComponent
{
    /// <summary>
    /// Whitespace markup placed between two sections of the same check; it is text only and adds no
    /// element.
    /// </summary>
    private const string Separator = "\n        ";
    /// <summary>
    /// Curried template: given a cancelled-CFDI row, it returns a fragment that renders
    /// CfdiCancellationPreview for that row. Only the cancelled check passes it to its drawer.
    /// </summary>
    private static readonly RenderFragment<CalnoTia.VisorCFDI.oVisorCfdiCancelados> CancellationPreview = item => preview =>
    {
        preview.OpenComponent<CfdiCancellationPreview>(0);
        preview.AddComponentParameter(1, "Item", item);
        preview.CloseComponent();
    };

    [Parameter, EditorRequired] public FiscalPreCloseCheck Check { get; set; } = default!;
    [Parameter, EditorRequired] public Contracts.FiscalPreCloseApiData Data { get; set; } = default!;
    /// <summary>
    /// Last Data instance seen by OnParametersSet, compared by reference to decide whether
    /// riskChain must be rebuilt.
    /// </summary>
    private Contracts.FiscalPreCloseApiData? previousData;
    /// <summary>
    /// Starts empty, so the nonconforming branch shows no chain view until OnParametersSet builds
    /// one from Data.
    /// </summary>
    private CfdiExplorerResult riskChain = new();
    /// <summary>
    /// Document whose detail drawer is open; null hides the drawer.
    /// </summary>
    private CfdiExplorerDocument? selectedRiskDocument;
    /// <summary>
    /// These PPD lists are computed on every read: each access re-runs the filter over
    /// Check.Evidence, and the chain lists also rescan the full Data lists.
    /// </summary>
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PpdIssuedEvidence => PpdEvidence("Emitidos");
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PpdReceivedEvidence => PpdEvidence("Recibidos");
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PpdIssuedChainRows => PpdChainRows("Emitidos", Data.lstVisorSATInresosPPDREmitidos);
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PpdReceivedChainRows => PpdChainRows("Recibidos", Data.lstVisorSATInresosPPDRRecibidos);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Feedback is rendered first for every check id, before the check-specific content.
        builder.OpenComponent<WorkflowFeedback>(0);
        builder.AddComponentParameter(1, "Error", Error);
        builder.AddComponentParameter(2, "Notice", Notice);
        builder.AddComponentParameter(3, "Busy", Busy);
        builder.CloseComponent();

        // Each case uses its own top-level sequence numbers, and content inside a section restarts
        // at 0 because AddSection and AddDrawer wrap it in a region. An id not listed here renders
        // only the feedback and, if set, the risk detail drawer.
        switch (Check.Id)
        {
            case "xml-pending":
                AddDrawer(builder, 4, Data.lstDescargasPendientes, "XML pendientes de integración", Identity);
                break;
            case "cancelled":
                // Cancelled rows already have the document shape, so Identity maps them, and the
                // preview template adds a per-row cancellation view.
                AddDrawer(builder, 5, Data.lstEstatusCancelados, "CFDI cancelados y cambios de estado", Identity, CancellationPreview);
                break;
            case "duplicates":
                AddSection(builder, 6, "CFDI duplicados",
                    section => AddDrawer(section, 0, Data.VisorDuplicadosAcumD, "CFDI duplicados", DuplicateDocument));
                builder.AddMarkupContent(7, Separator);
                AddSection(builder, 8, "Nómina duplicada",
                    section => AddDrawer(section, 0, Data.lstVisorSATNominas, "Nómina duplicada", PayrollDocument));
                break;
            case "efos":
                AddSection(builder, 9, "Proveedores",
                    section => AddDrawer(section, 0, Data.lstEfosAcumDProv, "EFOS · Proveedores", EfosReceivedDocument));
                builder.AddMarkupContent(10, Separator);
                AddSection(builder, 11, "Clientes",
                    section => AddDrawer(section, 0, Data.lstEfosAcumDCte, "EFOS · Clientes", EfosIssuedDocument));
                break;
            case "nonconforming":
                // The chain view appears only once the risk chain built from Data has at least one
                // document. Its detail and open callbacks feed selectedRiskDocument and
                // OpenRiskDocument.
                if (riskChain.Documents.Count > 0)
                {
                    builder.OpenRegion(12);
                    builder.OpenComponent<CfdiDocumentChainView>(0);
                    builder.AddComponentParameter(1, "Result", riskChain);
                    builder.AddComponentParameter(2, "OnlyRiskChains", true);
                    builder.AddComponentParameter(3, "Busy", Busy);
                    builder.AddComponentParameter(4, "ShowDetail", EventCallback.Factory.Create<CfdiExplorerDocument>(this, ShowRiskDetail));
                    builder.AddComponentParameter(5, "OpenDocument", EventCallback.Factory.Create<CfdiExplorerOpenRequest>(this, OpenRiskDocument));
                    builder.CloseComponent();
                    builder.CloseRegion();
                }
                AddSection(builder, 13, "Emitidos",
                    section => AddDrawer(section, 0, Data.lstNoConformesGuiaSATREmitidos, "CFDI no conformes · Emitidos", NonconformingIssuedDocument));
                builder.AddMarkupContent(14, Separator);
                AddSection(builder, 15, "Recibidos",
                    section => AddDrawer(section, 0, Data.lstNoConformesGuiaSATRRecibidos, "CFDI no conformes · Recibidos", NonconformingReceivedDocument));
                break;
            case "ppd":
                // A chain section is added only when some evidence row of that direction shares a
                // root UUID with a row in the matching Data list.
                if (PpdIssuedChainRows.Count > 0)
                    AddSection(builder, 16, "Cadena documental PPD · Emitidos",
                        section => AddPpdChain(section, PpdIssuedChainRows, "Emitidos"));
                if (PpdReceivedChainRows.Count > 0)
                    AddSection(builder, 17, "Cadena documental PPD · Recibidos",
                        section => AddPpdChain(section, PpdReceivedChainRows, "Recibidos"));
                AddSection(builder, 18, "Emitidos",
                    section => AddDrawer(section, 0, PpdIssuedEvidence, "Integración PPD · Emitidos", PpdIssuedDocument));
                builder.AddMarkupContent(19, Separator);
                AddSection(builder, 20, "Recibidos",
                    section => AddDrawer(section, 0, PpdReceivedEvidence, "Integración PPD · Recibidos", PpdReceivedDocument));
                break;
        }

        // Copied into a local so the fragment and callback below keep this document even if the
        // field changes before they run.
        var riskDetail = selectedRiskDocument;
        if (riskDetail is not null)
        {
            builder.OpenRegion(21);
            builder.OpenComponent<IconDrawer>(0);
            builder.AddComponentParameter(1, "Title", "Detalle fiscal · " + riskDetail.Uuid);
            builder.AddComponentParameter(2, "Closed", EventCallback.Factory.Create(this, CloseRiskDetail));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(detail =>
            {
                detail.OpenComponent<CfdiExplorerDetail>(0);
                detail.AddComponentParameter(1, "Document", riskDetail);
                detail.AddComponentParameter(2, "Result", riskChain);
                detail.AddComponentParameter(3, "Busy", Busy);
                // The detail reports only a bool for PDF versus XML. It is paired here with the
                // shown document to form the same request the chain view sends.
                detail.AddComponentParameter(4, "OpenDocument", EventCallback.Factory.Create<bool>(this,
                    (Func<bool, Task>)(pdf => OpenRiskDocument(new CfdiExplorerOpenRequest(riskDetail, pdf)))));
                detail.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Wraps content in an EvidenceSection inside a region, so callers pass one outer sequence
    /// number and the content numbers its own frames from 0.
    /// </summary>
    private static void AddSection(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<EvidenceSection>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows a list in an inline explorer drawer; document maps each row to the shared
    /// cancellation-row shape the drawer displays.
    /// </summary>
    private static void AddDrawer<TItem>(RenderTreeBuilder builder, int sequence, IReadOnlyList<TItem> items, string title,
        Func<TItem, CalnoTia.VisorCFDI.oVisorCfdiCancelados> document, RenderFragment<TItem>? preview = null)
        where TItem : class
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FiscalDocumentExplorerDrawer<TItem>>(0);
        builder.AddComponentParameter(1, "Items", items);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Document", document);
        builder.AddComponentParameter(4, "Inline", true);
        // PreviewContent is set only when given, so the other drawers are left with the drawer's
        // behaviour without it.
        if (preview is not null) builder.AddComponentParameter(5, "PreviewContent", preview);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Needs no region because it is only called as a section's content, which builds its own
    /// fragment.
    /// </summary>
    private void AddPpdChain(RenderTreeBuilder builder,
        IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> rows, string direction)
    {
        builder.OpenComponent<FiscalPreClosePpdChain>(0);
        builder.AddComponentParameter(1, "Rows", rows);
        builder.AddComponentParameter(2, "Direction", direction);
        builder.AddComponentParameter(3, "ParentBusy", Busy);
        builder.CloseComponent();
    }

    /// <summary>
    /// Keeps evidence entries whose Direction matches without regard to case and whose Source is a
    /// PPD row; entries with other source types are dropped by OfType.
    /// </summary>
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PpdEvidence(string direction)
        => Check.Evidence.Where(x => x.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase)).Select(x => x.Source)
            .OfType<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR>().ToArray();
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PpdChainRows(string direction,
        IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> source)
    {
        // Root UUIDs of the evidence rows, with blanks removed, compared without case. Example: an
        // evidence row with empty UuidO and UUID "abc" gives root "abc", and a source row whose
        // UuidO is "ABC " trims to "ABC" and is kept.
        var roots = PpdEvidence(direction).Select(PpdRoot).Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // No roots means no chain rows, even when the source list has entries.
        return roots.Count == 0 ? [] : source.Where(row => roots.Contains(PpdRoot(row))).ToArray();
    }
    /// <summary>
    /// Root is the related UUID in UuidO when present, otherwise the row's own UUID, trimmed in
    /// either case.
    /// </summary>
    private static string PpdRoot(CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR row)
        => string.IsNullOrWhiteSpace(row.UuidO) ? row.UUID.Trim() : row.UuidO.Trim();
    /// <summary>
    /// Used for lists whose rows already have the drawer's document shape.
    /// </summary>
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados Identity(CalnoTia.VisorCFDI.oVisorCfdiCancelados row) => row;
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados DuplicateDocument(CalnoTia.Objetos.VisorCFDI.oVisorDuplicadosAcumD row)
        => FiscalViewerDetails.Document(row);
    /// <summary>
    /// TipoConsulta is normalized so short or singular codes reach the document builder as the
    /// direction names it receives elsewhere.
    /// </summary>
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados PayrollDocument(CalnoTia.Objetos.VisorSAT.olstVisorSATNominas row)
        => FiscalViewerDetails.Document(row, Normalize(row.TipoConsulta));
    /// <summary>
    /// This method and the wrappers below fix the direction string per section, so the shared
    /// builders can tell issued rows from received ones.
    /// </summary>
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados EfosDocument(CalnoTia.Objetos.VisorCFDI.oVisorEfosD row, string direction)
        => FiscalViewerDetails.Document(row, direction);
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados EfosReceivedDocument(CalnoTia.Objetos.VisorCFDI.oVisorEfosD row)
        => EfosDocument(row, "Recibidos");
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados EfosIssuedDocument(CalnoTia.Objetos.VisorCFDI.oVisorEfosD row)
        => EfosDocument(row, "Emitidos");
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados NonconformingDocument(
        CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCFDINoConformesGuiaSATR row, string direction)
        => NonconformingService.Document(row, direction);
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados NonconformingIssuedDocument(
        CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCFDINoConformesGuiaSATR row)
        => NonconformingDocument(row, "Emitidos");
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados NonconformingReceivedDocument(
        CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCFDINoConformesGuiaSATR row)
        => NonconformingDocument(row, "Recibidos");
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados PpdDocument(
        CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR row, string direction)
        => PpdService.Document(row, direction);
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados PpdIssuedDocument(CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR row)
        => PpdDocument(row, "Emitidos");
    private static CalnoTia.VisorCFDI.oVisorCfdiCancelados PpdReceivedDocument(
        CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR row)
        => PpdDocument(row, "Recibidos");
    /// <summary>
    /// Exact, case-sensitive matches only: "E" gives "Emitidos", "Recibido" gives "Recibidos", "e"
    /// is returned unchanged, and null becomes an empty string.
    /// </summary>
    private static string Normalize(string value) => value is "E" or "Emitido" or "Emitidos" ? "Emitidos"
        : value is "R" or "Recibido" or "Recibidos" ? "Recibidos" : value ?? "";
    protected override void OnParametersSet()
    {
        // Reference check: a new Data object rebuilds the chain even when its contents are equal,
        // while changes made inside the same object are not picked up.
        if (ReferenceEquals(previousData, Data)) return;
        previousData = Data;
        riskChain = FiscalPreCloseRiskChain.Build(Data);
        // The open detail may belong to the old chain, so it is closed whenever the chain is
        // rebuilt.
        selectedRiskDocument = null;
    }
    private void ShowRiskDetail(CfdiExplorerDocument document) => selectedRiskDocument = document;
    private void CloseRiskDetail() => selectedRiskDocument = null;
    /// <summary>
    /// Opens the document as PDF or XML depending on request.Pdf, using the selected taxpayer's RFC
    /// or an empty string when none is selected. The call goes through the inherited RunAsync with
    /// the Lifetime token.
    /// </summary>
    private Task OpenRiskDocument(CfdiExplorerOpenRequest request)
        => RunAsync(() => Documents.OpenAsync(request.Document.ToDocumentRow(Session.SelectedTaxpayer?.Rfc ?? ""),
            request.Pdf ? ".pdf" : ".xml", Lifetime.Token));
    /// <summary>
    /// Injected services used only by OpenRiskDocument.
    /// </summary>
    [Inject] private DocumentService Documents { get; set; } = default!;
    [Inject] private ObleNo.Application.Access.DesktopSession Session { get; set; } = default!;
}
