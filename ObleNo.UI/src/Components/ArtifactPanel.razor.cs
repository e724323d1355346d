/*
 * Renders the panel driven by the shared ArtifactWorkspace: a saved-report banner when a report
 * path is set, and beneath it a single drawer that shows either the progress of a preparation or
 * the current preview, as a PDF or a searchable XML tree. The component subscribes to the
 * workspace's Changed event on initialization and unsubscribes in Dispose. Each notification is
 * moved onto the component's dispatcher, clears the XML search when the preview Id changes, and
 * re-renders. Open and Reveal check session access and then hand the path to the file actions with
 * the component's lifetime token, inside RunAsync.
 */
using ObleNo.Application.Files;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class ArtifactPanel : WorkflowComponent
{
    [Inject] private ObleNo.Application.Access.DesktopSession Session { get; set; } = null!;
    [Inject] private IArtifactFileActions Actions { get; set; } = null!;
    /// <summary>
    /// Shared workspace state: its properties decide every branch of the render tree, and its
    /// Changed event is what makes this component re-render.
    /// </summary>
    [Inject] private ArtifactWorkspace Artifacts { get; set; } = null!;
    /// <summary>
    /// Text typed into the XML search box. Changed clears it whenever a different preview Id
    /// appears, so a new document does not open already filtered.
    /// </summary>
    private string search = "";
    /// <summary>
    /// Preview Id seen on the last Changed notification. It is null when there was no preview, and
    /// comparing against it is how a switch of document is detected.
    /// </summary>
    private Guid? previous;
    /// <summary>
    /// Set first in Dispose, so a Changed callback that was already queued neither re-renders nor
    /// dispatches an error afterwards.
    /// </summary>
    private bool disposed;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The pattern copies ReportPath into a local, so the button lambdas below act on the path
        // shown in this render rather than reading the property again on click.
        if (Artifacts.ReportPath is { } report)
        {
            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "artifact-report");
            __builder.AddAttribute(2, "role", "status");
            __builder.OpenElement(3, "div");
            __builder.AddMarkupContent(4, "<strong>Reporte guardado</strong>");
            __builder.OpenElement(5, "span");
            __builder.AddContent(6, report);
            __builder.CloseElement();
            if (Artifacts.ReportNotice is { } notice)
            {
                __builder.OpenElement(7, "small");
                __builder.AddContent(8, notice);
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.OpenComponent<IconButton>(10);
            __builder.AddComponentParameter(11, "aria-label", "Abrir reporte");
            __builder.AddComponentParameter(12, "Disabled", Busy);
            __builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(report)));
            __builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, "Abrir archivo")));
            __builder.CloseComponent();

            __builder.OpenComponent<IconButton>(16);
            __builder.AddComponentParameter(17, "aria-label", "Mostrar reporte en carpeta");
            __builder.AddComponentParameter(18, "Disabled", Busy);
            __builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reveal(report)));
            __builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(content => content.AddContent(21, "Mostrar en carpeta")));
            __builder.CloseComponent();

            __builder.OpenComponent<IconButton>(22);
            // Dismissing takes no Disabled binding, so the notice can be closed even while Busy
            // blocks the other buttons.
            __builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Artifacts.DismissReport));
            __builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(content => content.AddContent(25, "Cerrar aviso")));
            __builder.CloseComponent();

            // Feedback appears in the banner only when no preview drawer is open, because that
            // drawer renders its own WorkflowFeedback and the same Error would otherwise show
            // twice.
            if (Artifacts.Preview is null)
            {
                __builder.OpenComponent<WorkflowFeedback>(26);
                __builder.AddComponentParameter(27, "Error", Error);
                __builder.AddComponentParameter(28, "Busy", Busy);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        // Preparation takes precedence: while one exists, the preview drawer is not rendered even
        // if Preview is also set.
        if (Artifacts.Preparation is { } preparation)
        {
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "artifact-layer");
            __builder.OpenComponent<IconDrawer>(31);
            __builder.AddComponentParameter(32, "Title", preparation.Name);
            // Closing the drawer cancels the preparation, just as the Cancelar button does.
            __builder.AddComponentParameter(33, "Closed", EventCallback.Factory.Create(this, Artifacts.CancelPreparation));
            __builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(35, "p");
                // A busy message is announced politely as status. Once Busy is false, the
                // remaining message is announced as an alert.
                content.AddAttribute(36, "role", preparation.Busy ? "status" : "alert");
                content.AddContent(37, preparation.Message);
                content.CloseElement();
                if (preparation.Busy)
                {
                    content.OpenComponent<IconLoader>(38);
                    content.CloseComponent();
                    content.OpenComponent<IconButton>(39);
                    content.AddComponentParameter(40, "Variant", "danger");
                    content.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Artifacts.CancelPreparation));
                    content.AddComponentParameter(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, "Cancelar preparación")));
                    content.CloseComponent();
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (Artifacts.Preview is { } preview)
        {
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "artifact-layer");
            __builder.OpenComponent<IconDrawer>(46);
            __builder.AddComponentParameter(47, "Title", Path.GetFileName(preview.Path));
            __builder.AddComponentParameter(48, "Closed", EventCallback.Factory.Create(this, Artifacts.ClosePreview));
            __builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<WorkflowFeedback>(50);
                content.AddComponentParameter(51, "Error", Error);
                content.AddComponentParameter(52, "Busy", Busy);
                content.CloseComponent();

                content.OpenElement(54, "div");
                content.AddAttribute(55, "class", "status-actions");
                content.OpenComponent<IconButton>(56);
                content.AddComponentParameter(57, "Disabled", Busy);
                content.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(preview.Path)));
                content.AddComponentParameter(59, "ChildContent", (RenderFragment)(label => label.AddContent(60, "Abrir con aplicación predeterminada")));
                content.CloseComponent();
                content.OpenComponent<IconButton>(61);
                content.AddComponentParameter(62, "Disabled", Busy);
                content.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reveal(preview.Path)));
                content.AddComponentParameter(64, "ChildContent", (RenderFragment)(label => label.AddContent(65, "Mostrar en carpeta")));
                content.CloseComponent();
                content.CloseElement();

                if (preview.Notice is { } notice)
                {
                    content.OpenElement(66, "p");
                    content.AddAttribute(67, "class", "grid-empty");
                    content.AddContent(68, notice);
                    content.CloseElement();
                }
                // A PDF wins over XML. When neither is set, the drawer shows only the feedback,
                // the action buttons and any notice.
                if (preview.Pdf is not null)
                {
                    content.OpenComponent<PdfPreview>(69);
                    content.AddComponentParameter(70, "Contents", preview.Pdf);
                    // Keying on preview.Id makes the renderer create a fresh PdfPreview for a
                    // different preview instead of reusing the old instance with new Contents.
                    content.SetKey(preview.Id);
                    content.CloseComponent();
                }
                else if (preview.Xml is { } xml)
                {
                    content.OpenElement(71, "label");
                    content.AddAttribute(72, "class", "icon-field");
                    content.AddContent(73, "Buscar en XML");
                    content.OpenElement(74, "input");
                    content.AddAttribute(75, "type", "search");
                    content.AddAttribute(76, "aria-label", "Buscar en XML");
                    // Two-way binding: the value comes from search, the oninput binder writes each
                    // keystroke back, and SetUpdatesAttributeName tells the renderer that the
                    // event updates "value", so its tracked value stays in step with the DOM.
                    content.AddAttribute(77, "value", BindConverter.FormatValue(search));
                    content.AddAttribute(78, "oninput", EventCallback.Factory.CreateBinder(this, __value => search = __value!, search));
                    content.SetUpdatesAttributeName("value");
                    content.CloseElement();
                    content.CloseElement();

                    content.OpenElement(80, "div");
                    content.AddAttribute(81, "class", "artifact-xml");
                    content.OpenComponent<XmlPreviewTree>(82);
                    content.AddComponentParameter(83, "Node", xml);
                    // Every keystroke re-renders the panel, and the tree receives the new filter
                    // text as a parameter.
                    content.AddComponentParameter(84, "Search", search);
                    content.SetKey(preview.Id);
                    content.CloseComponent();
                    content.CloseElement();
                }
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
    }
    protected override void OnInitialized()
    {
        // Paired with the unsubscription in Dispose. Without it, the workspace would keep calling
        // into a disposed component.
        Artifacts.Changed += Changed;
    }

    /// <summary>
    /// The method is async void because it is an event handler with no caller to await it.
    /// Exceptions are caught here and passed to DispatchExceptionAsync, unless the component is
    /// already disposed.
    /// </summary>
    private async void Changed()
    {
        // InvokeAsync runs the state update and StateHasChanged on the component's dispatcher,
        // whatever thread raises Changed.
        try { await InvokeAsync(() =>
        {
            if (disposed) { return; }
            // Example: when the preview goes from Id A to Id B, search is cleared and previous
            // becomes B. If the Id stays A, the typed search is kept. If the preview closes,
            // previous becomes null.
            if (previous != Artifacts.Preview?.Id)
            {
                search = "";
                previous = Artifacts.Preview?.Id;
            }
            StateHasChanged();
        }); }
        catch (Exception exception) { if (!disposed) { await DispatchExceptionAsync(exception); } }
    }

    /// <summary>
    /// RequireAccess runs inside the delegate given to RunAsync. Access is therefore checked at
    /// click time, before the file action, rather than when the button is rendered.
    /// </summary>
    private Task Open(string path) => RunAsync(() => { Session.RequireAccess(); return Actions.OpenExternalAsync(path, Lifetime.Token); });
    private Task Reveal(string path) => RunAsync(() => { Session.RequireAccess(); return Actions.RevealAsync(path, Lifetime.Token); });

    public override void Dispose()
    {
        // The flag is set before unsubscribing and before base disposal, so any callback still in
        // flight sees it and returns.
        disposed = true;
        Artifacts.Changed -= Changed;
        base.Dispose();
    }
}
