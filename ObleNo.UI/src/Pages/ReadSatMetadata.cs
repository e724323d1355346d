/*
 * Lets the user pick a SAT metadata text file, reports how many rows were validated, and then
 * uploads the parsed document through SatMetadataService. PickFile stores the parsed document in a
 * field that Upload later sends, and Upload falls back to picking when nothing has been read yet.
 * Both take their token from NewToken, so starting one request cancels the one before it, and
 * Dispose cancels whatever is still running.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Tools;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/herramientas/metadata-sat")]
public class ReadSatMetadata : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    [Inject] private SatMetadataService Service { get; set; } = default!;
    /// <summary>
    /// Last document read successfully; an upload does not clear it, so a second F12 sends the same
    /// document again.
    /// </summary>
    private SatMetadataDocument? document;
    /// <summary>
    /// Source behind the request in flight; each NewToken call replaces it.
    /// </summary>
    private CancellationTokenSource? request;

    /// <summary>
    /// Cancels and disposes the previous source before creating one linked to Lifetime.Token, so
    /// only the newest request holds a live token and the page lifetime also cancels it.
    /// </summary>
    private CancellationToken NewToken()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task PickFile() => RunAsync(async () =>
    {
        var next = await Service.PickAndReadAsync(NewToken());
        // A null result leaves the previously read document and its notice untouched.
        if (next is null) return;
        document = next;
        // N0 adds group separators for the current culture, e.g. 1234 rows show as "1,234" under
        // an English culture.
        Notice = $"Se validaron {next.Rows.Count:N0} registros {next.Direction.ToLowerInvariant()}.";
    });

    /// <summary>
    /// With no document read yet this opens the picker instead, and the picked file is not uploaded
    /// until Upload runs again.
    /// </summary>
    private Task Upload() => document is null ? PickFile() : RunAsync(async () =>
    {
        Notice = await Service.UploadAsync(document, NewToken());
    });

    private Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "F12") return Upload();
        // An empty relative URI resolves to the app's base address.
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
        builder.AddAttribute(1, "class", "metadata-sat-view");
        // A tabindex of 0 lets the div take focus, so its onkeydown handler receives F12 and
        // Escape.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(4);
        builder.AddComponentParameter(5, "Title", "Leer Metadata SAT");
        builder.AddComponentParameter(6, "Description", "Valida y registra en ObleNo el archivo de metadata generado por el portal del SAT.");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(page =>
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

        builder.OpenElement(4, "section");
        builder.AddAttribute(5, "class", "metadata-context-strip");
        builder.OpenElement(6, "div");
        builder.AddMarkupContent(7, "<span>CONTRIBUYENTE</span>");
        builder.OpenElement(8, "strong");
        // With no taxpayer selected, placeholders stand in for the name and the RFC.
        builder.AddContent(9, Session.SelectedTaxpayer?.Name ?? "Sin contribuyente seleccionado");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, "<span>RFC</span>");
        builder.OpenElement(12, "strong");
        builder.AddContent(13, Session.SelectedTaxpayer?.Rfc ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "<div><span>FORMATO</span><strong>TXT · Separador ~</strong></div>");
        builder.CloseElement();

        builder.OpenComponent<SatMetadataFilePanel>(15);
        builder.AddComponentParameter(16, "Document", document);
        builder.AddComponentParameter(17, "Busy", Busy);
        builder.AddComponentParameter(18, "SelectFile", EventCallback.Factory.Create(this, PickFile));
        builder.AddComponentParameter(19, "Process", EventCallback.Factory.Create(this, Upload));
        builder.CloseComponent();
    }
}
