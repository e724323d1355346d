/*
 * Blazor page that lets the user pick a source, a validation and a destination folder, then asks
 * XmlOrganizerService to copy the missing XML files and shows the counts it returns. Each picker
 * stores its path in a field; Organize packs the three paths into one request, keeps the result
 * for the KPI cards and clears the paths. Every picker and organize call takes its token from
 * NewToken, so starting any call cancels the one before it. Cancel, Escape and Dispose act on that
 * same shared token source.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Application.Tools;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/herramientas/brarenor/organizador-xml")]
public class XmlOrganizer : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private XmlOrganizerService Service { get; set; } = default!;
    /// <summary>
    /// The three folder paths start empty and are only set by the pickers.
    /// </summary>
    private string source = "", validation = "", destination = "";
    private XmlOrganizerResult? result; private CancellationTokenSource? request;
    /// <summary>
    /// With no result there are no cards. Otherwise there are four cards, one per count, formatted
    /// with N0 so 1234 shows as 1,234 in an English culture.
    /// </summary>
    private IReadOnlyList<DashboardKpi> Kpis => result is null ? [] :
    [new("XML en origen", result.SourceFiles, "N0", "primary"), new("XML para validar", result.ExistingFiles, "N0", "income"),
     new("XML faltantes", result.PendingFiles, "N0", "warning"), new("XML copiados", result.CopiedFiles, "N0", "success")];
    /// <summary>
    /// Cancels and disposes the previous source before creating the next, so only the latest call
    /// stays live. Picking a folder during an organize run therefore cancels that run. Linking to
    /// Lifetime.Token also stops the call when the component's lifetime token is cancelled.
    /// </summary>
    private CancellationToken NewToken()
    {
        request?.Cancel(); request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }
    private Task PickSource() => Pick(value => source = value);
    private Task PickValidation() => Pick(value => validation = value);
    private Task PickDestination() => Pick(value => destination = value);
    /// <summary>
    /// A null folder from the picker leaves the current path unchanged.
    /// </summary>
    private Task Pick(Action<string> assign) => RunAsync(async () =>
    { if (await Service.PickFolderAsync(NewToken()) is { } folder) assign(folder); });
    private Task Organize() => RunAsync(async () =>
    {
        // If OrganizeAsync throws, the next line never runs, so the notice is not set and the
        // chosen paths are kept for a retry.
        result = await Service.OrganizeAsync(new XmlOrganizerRequest(source, validation, destination), NewToken());
        // The paths are cleared but result is kept, so the KPI cards stay visible after the fields
        // are reset.
        Notice = $"Proceso concluido: {result.CopiedFiles:N0} XML copiados."; source = validation = destination = "";
    });
    /// <summary>
    /// Only signals the current token; the notice is set even when nothing is running.
    /// </summary>
    private void Cancel() { request?.Cancel(); Notice = "Organización cancelada."; }
    private Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "F12") return Organize();
        // Keys other than F12 and Escape fall through to a completed task.
        if (e.Key == "Escape") Navigation.NavigateTo(""); return Task.CompletedTask;
    }
    /// <summary>
    /// Cancels before disposing so a pending service call sees cancellation rather than a disposed
    /// source.
    /// </summary>
    public override void Dispose() { request?.Cancel(); request?.Dispose(); base.Dispose(); }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "xml-organizer-view");
        // tabindex 0 makes the div focusable, which it needs in order to receive the keydown
        // events wired below.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenComponent<IconPage>(4);
        builder.AddComponentParameter(5, "Title", "Organizador XML");
        builder.AddComponentParameter(6, "Description", "Identifica y copia los XML faltantes entre las carpetas de trabajo de BrareNor.");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(0);
            page.AddComponentParameter(1, "ChildContent", (RenderFragment)Content);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
    private void Content(RenderTreeBuilder b)
    {
        b.OpenComponent<WorkflowFeedback>(0);
        b.AddComponentParameter(1, "Error", Error);
        b.AddComponentParameter(2, "Notice", Notice);
        b.AddComponentParameter(3, "Busy", Busy);
        b.CloseComponent();
        b.OpenElement(4, "section");
        b.AddAttribute(5, "class", "xml-organizer-card");
        b.AddMarkupContent(6, "<header><span>HERRAMIENTA ESPECIAL · BRARENOR</span><h2>Comparación de archivos XML</h2><p>Se comparan los nombres del origen contra la carpeta de validación y sólo se copian los faltantes.</p></header>");
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "xml-organizer-fields");
        Field(b, 9, "Carpeta de origen", source, PickSource);
        Field(b, 10, "Carpeta para validar", validation, PickValidation);
        Field(b, 11, "Carpeta de destino", destination, PickDestination);
        b.CloseElement();
        b.OpenElement(12, "footer");
        b.OpenComponent<IconButton>(13);
        b.AddComponentParameter(14, "Variant", "primary");
        b.AddComponentParameter(15, "Disabled", Busy);
        b.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Organize));
        b.AddComponentParameter(17, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(0, "Organizar XML · F12")));
        b.CloseComponent();
        // The cancel button is rendered only while a call is running.
        if (Busy)
        {
            b.OpenComponent<IconButton>(18);
            b.AddComponentParameter(19, "Variant", "danger");
            b.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            b.AddComponentParameter(21, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancelar")));
            b.CloseComponent();
        }
        b.CloseElement();
        b.CloseElement();
        if (result is not null)
        {
            b.OpenComponent<DashboardKpis>(22);
            b.AddComponentParameter(23, "Items", Kpis);
            b.CloseComponent();
        }
    }
    private void Field(RenderTreeBuilder b, int sequence, string label, string value, Func<Task> pick)
    {
        // The region scopes sequence numbers 0 to 4, so the three Field calls can reuse them
        // without clashing with each other or with Content.
        b.OpenRegion(sequence);
        b.OpenComponent<FolderSelectionField>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        b.AddComponentParameter(3, "Disabled", Busy);
        b.AddComponentParameter(4, "Selected", EventCallback.Factory.Create(this, pick));
        b.CloseComponent();
        b.CloseRegion();
    }
}
