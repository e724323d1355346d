/*
 * Queries related CFDI documents for the selected taxpayer and shows them as a map and as an
 * exportable grid, with fiscal detail for one chosen document. Load fetches the filter options,
 * ChangeFilter resets dependent filter fields and runs Consult once a year is set, and Consult
 * stores the rows together with the filter that produced them, then preloads detail for the first
 * chain. Detail lookups go through a cache that every new load or query clears. Each request takes
 * a fresh token linked to the page lifetime.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/integraciones/relacionados")]
public class RelatedDocuments : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private CfdiExplorerService Explorer { get; set; } = default!;
    [Inject] private RelatedDocumentsService Service { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    [Inject] private DocumentService Documents { get; set; } = default!;
    private RelatedDocumentsOptions options = new([]);
    /// <summary>
    /// Filter being edited in the filter panel; it can differ from resultFilter until the next
    /// query finishes.
    /// </summary>
    private RelatedDocumentsFilter filter = new("", 0, 0, "Todos");
    /// <summary>
    /// Filter that produced the current rows, so the summary line and grid describe the shown data
    /// even while the user edits filter.
    /// </summary>
    private RelatedDocumentsFilter resultFilter = new("", 0, 0, "Todos");
    private IReadOnlyList<oVisorCfdiDocumentosRelacionados>? rows;
    private CfdiExplorerResult? detailResult;
    private CfdiExplorerDocument? detailDocument;
    /// <summary>
    /// Keyed by trimmed UUID without regard to case, so "abc" and "ABC" share one entry.
    /// </summary>
    private readonly Dictionary<string, (CfdiExplorerResult Result, CfdiExplorerDocument Document)> detailCache = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? request;
    private string reportTitle = "Documentos relacionados";

    protected override async Task OnInitializedAsync()
    {
        // Without a selected taxpayer nothing loads.
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    /// <summary>
    /// Disposes the previous source without cancelling it; cancelling is left to Cancel and
    /// Dispose. The new source is linked to Lifetime.Token.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task Load() => RunAsync(async () =>
    {
        // Rows, filter, options and detail are reset before the await, so stale data is not shown
        // beside the new options.
        rows = null;
        filter = new("", 0, 0, "Todos");
        options = new([]);
        ClearDetail();
        options = await Service.LoadAsync(NewRequest());
        if (options.Directions.Count == 0) Notice = "No hay parámetros de documentos relacionados disponibles.";
    });

    private async Task ChangeFilter(RelatedDocumentsFilter next)
    {
        // Changes that arrive while a request runs are dropped.
        if (Busy) return;
        if (filter.Direction != next.Direction) next = next with { Year = 0, Month = 0, Effect = "Todos" };
        else if (filter.Year != next.Year) next = next with { Month = 0, Effect = "Todos" };
        else if (filter.Month != next.Month) next = next with { Effect = "Todos" };
        filter = next;
        rows = null;
        // With Year 0 the rows stay cleared and nothing is queried.
        if (filter.Year > 0) await Consult();
    }

    private Task Consult() => RunAsync(async () =>
    {
        rows = null;
        ClearDetail();
        // Snapshot of the filter, so resultFilter and the title match what was actually queried.
        var selected = filter;
        var token = NewRequest();
        var result = await Service.QueryAsync(selected, options, token);
        resultFilter = selected;
        // The object cast lets the conditional mix a string and an int; Month 3 shows as "3" here
        // but as "03" in RenderMap.
        reportTitle = $"Documentos relacionados {selected.Direction} {selected.Year} · {(selected.Month == 0 ? "Todos" : (object)selected.Month)} · {selected.Effect}";
        rows = result;
        var first = RelatedDocumentChainProjector.Build(result).FirstOrDefault();
        // The first chain's key is passed as the UUID, sharing the query's token so Cancel also
        // stops this lookup.
        if (first is not null) await LoadDetail(first.Key, token);
    });

    private void Cancel()
    {
        // Cancels without disposing; the next NewRequest disposes it.
        request?.Cancel();
        Notice = "Consulta cancelada.";
    }

    private Task SelectMapDocument(string uuid) => RunAsync(() => LoadDetail(uuid, NewRequest()));

    /// <summary>
    /// No-op when no detail is loaded; the flag picks the .pdf or .xml file.
    /// </summary>
    private Task OpenSelectedDocument(bool pdf) => detailDocument is null ? Task.CompletedTask :
        RunAsync(() => Open(detailDocument, pdf, NewRequest()));

    private Task Open(CfdiExplorerDocument document, bool pdf, CancellationToken token) =>
        Documents.OpenAsync(document.ToDocumentRow(Session.SelectedTaxpayer?.Rfc ?? ""), pdf ? ".pdf" : ".xml", token);

    private async Task LoadDetail(string uuid, CancellationToken token)
    {
        // Cleared before awaiting, so a failed lookup leaves no detail from the previous
        // selection.
        detailResult = null;
        detailDocument = null;
        (detailResult, detailDocument) = await GetDetail(uuid, token);
    }

    private async Task<(CfdiExplorerResult Result, CfdiExplorerDocument Document)> GetDetail(string uuid, CancellationToken token)
    {
        var key = uuid.Trim();
        // Cache hits skip the search; failed lookups are never cached, so they are retried next
        // time.
        if (detailCache.TryGetValue(key, out var cached)) return cached;
        var result = await Explorer.SearchAsync(CfdiExplorerSearchMode.Uuid, key, token);
        // The UUID search can return several documents; only the one whose UUID matches the key is
        // used, otherwise a WorkflowException reports it.
        var document = result.Documents.FirstOrDefault(x => x.Uuid.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? throw new WorkflowException("No se encontró la información fiscal del UUID " + key + ".");
        var value = (result, document);
        detailCache[key] = value;
        return value;
    }

    /// <summary>
    /// Also empties the cache, so a new load or query fetches detail again.
    /// </summary>
    private void ClearDetail() { detailResult = null; detailDocument = null; detailCache.Clear(); }

    private Task HandleKey(KeyboardEventArgs e)
    {
        // F12 runs Consult with the current filter directly, bypassing the Year check in
        // ChangeFilter.
        if (e.Key == "F12") return Consult();
        if (e.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }
    
    public override void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(2);
        builder.AddComponentParameter(3, "Title", "Documentos relacionados");
        builder.AddComponentParameter(4, "Description", "Consulta las relaciones entre comprobantes, sus UUID y estatus originales.");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(0);
            page.AddAttribute(1, "ChildContent", (RenderFragment)RenderContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(0);
        builder.AddComponentParameter(1, "Error", Error);
        builder.AddComponentParameter(2, "Notice", Notice);
        builder.AddComponentParameter(3, "Busy", Busy);
        builder.CloseComponent();

        builder.OpenComponent<RelatedDocumentsFilters>(4);
        builder.AddComponentParameter(5, "Options", options);
        builder.AddComponentParameter(6, "Filter", filter);
        builder.AddComponentParameter(7, "Busy", Busy);
        builder.AddComponentParameter(8, "Changed", EventCallback.Factory.Create<RelatedDocumentsFilter>(this, ChangeFilter));
        builder.AddComponentParameter(9, "Consult", EventCallback.Factory.Create(this, Consult));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "status-actions");
        builder.OpenComponent<IconButton>(12);
        builder.AddComponentParameter(13, "Disabled", Busy);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(0, "Actualizar parámetros")));
        builder.CloseComponent();
        // The cancel button exists only while a request is running.
        if (Busy)
        {
            builder.OpenComponent<IconButton>(16);
            builder.AddComponentParameter(17, "Variant", "danger");
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancelar consulta")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Local copy, so the card fragments render the list present when this tree is built.
        var data = rows;
        if (data is not null)
        {
            builder.OpenComponent<IconCard>(20);
            builder.AddComponentParameter(21, "Title", "Mapa de documentos relacionados");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(card => RenderMap(card, data)));
            builder.CloseComponent();

            builder.OpenComponent<IconCard>(23);
            builder.AddComponentParameter(24, "Title", "Tabla completa y exportación");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(card => RenderGrid(card, data)));
            builder.CloseComponent();
            // With rows present the empty-state hint is skipped.
            return;
        }
        // The hint shows only when idle with no rows.
        if (!Busy)
            builder.AddMarkupContent(26, "<p class=\"grid-empty\">Selecciona tipo de consulta y ejercicio. Los cambios de período o comprobante actualizan la consulta.</p>");
    }

    private void RenderMap(RenderTreeBuilder builder, IReadOnlyList<oVisorCfdiDocumentosRelacionados> data)
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", "muted");
        builder.AddContent(2, data.Count);
        builder.AddMarkupContent(3, " registros · ");
        builder.AddContent(4, resultFilter.Direction);
        builder.AddMarkupContent(5, " · ");
        builder.AddContent(6, resultFilter.Year);
        builder.AddMarkupContent(7, " · ");
        // Month 0 means all periods; otherwise it is zero-padded, e.g. 3 shows as "Período 03".
        builder.AddContent(8, resultFilter.Month == 0 ? "Todos los períodos" : $"Período {resultFilter.Month:00}");
        builder.AddMarkupContent(9, " · ");
        builder.AddContent(10, resultFilter.Effect);
        builder.CloseElement();

        builder.OpenComponent<RelatedDocumentsMap>(11);
        builder.AddComponentParameter(12, "Rows", data);
        builder.AddComponentParameter(13, "Busy", Busy);
        builder.AddComponentParameter(14, "DetailResult", detailResult);
        builder.AddComponentParameter(15, "DetailDocument", detailDocument);
        builder.AddComponentParameter(16, "SelectedUuid", EventCallback.Factory.Create<string>(this, SelectMapDocument));
        builder.AddComponentParameter(17, "OpenSelectedDocument", EventCallback.Factory.Create<bool>(this, OpenSelectedDocument));
        builder.CloseComponent();
    }

    private void RenderGrid(RenderTreeBuilder builder, IReadOnlyList<oVisorCfdiDocumentosRelacionados> data)
    {
        builder.AddMarkupContent(0, "<p class=\"muted\">Conserva todos los campos del API, búsqueda, selección de columnas y exportación a Excel.</p>");
        builder.OpenComponent<RelatedDocumentsGrid>(1);
        builder.AddComponentParameter(2, "Rows", data);
        builder.AddComponentParameter(3, "Direction", resultFilter.Direction);
        builder.AddComponentParameter(4, "ReportTitle", reportTitle);
        builder.CloseComponent();
    }
}
