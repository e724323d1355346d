/*
 * Shows a modal detail panel over a backdrop, with a title, a close button and the caller's
 * content, and moves focus to the close button when first shown. The drawer never hides itself.
 * The backdrop, the close button and Escape all go through Close, which only invokes the parent's
 * Closed callback and leaves removing the drawer to the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class IconDrawer : ComponentBase
{
    [Parameter]
    public string Title { get; set; } = "Detalle";

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public EventCallback Closed { get; set; }

    private bool closing;

    private ElementReference closeButton;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "icon-drawer-layer");
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        // Stopping keydown and click propagation here keeps Escape presses and clicks inside the
        // drawer from reaching handlers on enclosing elements, while this layer's own keydown
        // handler still runs.
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(4, "onclick", true);

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "icon-drawer-backdrop");
        builder.AddAttribute(8, "aria-label", "Cerrar detalle");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();

        builder.OpenElement(11, "section");
        builder.AddAttribute(12, "class", "icon-drawer");
        builder.AddAttribute(13, "role", "dialog");
        builder.AddAttribute(14, "aria-modal", "true");
        builder.AddAttribute(15, "aria-label", Title);
        builder.AddEventStopPropagationAttribute(16, "onclick", true);

        builder.OpenElement(17, "header");
        builder.OpenElement(18, "h2");
        builder.AddContent(19, Title);
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "icon-button");
        // Both autofocus and the explicit FocusAsync after the first render aim focus at this
        // button; the reference capture below fills closeButton for the latter.
        builder.AddAttribute(23, "autofocus");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddElementReferenceCapture(25, element => closeButton = element);
        builder.AddContent(26, "Cerrar detalle");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "icon-drawer-body");
        builder.AddContent(29, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // closeButton is only set once the element exists, so focusing has to wait until the
            // first render has finished.
            await closeButton.FocusAsync();
        }
    }

    private async Task Close()
    {
        // Guards against a second close while the first is still awaiting Closed, for example when
        // Escape is pressed during a backdrop click's callback.
        if (closing)
        {
            return;
        }

        closing = true;

        try
        {
            await Closed.InvokeAsync();
        }
        finally
        {
            // Reset in finally so an exception from Closed doesn't leave the drawer unable to
            // close again.
            closing = false;
        }
    }

    private Task HandleKey(KeyboardEventArgs e)
    {
        return e.Key == "Escape" ? Close() : Task.CompletedTask;
    }
}
