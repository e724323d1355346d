/*
 * Renders an "Archivos" toggle that opens a small list of two choices, and reports the choice
 * through Selected as a bool: false for XML, true for PDF. The opened flag is the only state.
 * Selecting, pressing Escape or the parent setting Busy all close the list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class IconDocumentActions : ComponentBase
{
    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<bool> Selected { get; set; }

    private bool opened;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "document-actions");
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "icon-button");
        // While Busy is true, the toggle and both choices are disabled, so nothing can be opened
        // or chosen.
        builder.AddAttribute(6, "disabled", Busy);
        builder.AddAttribute(7, "aria-expanded", opened ? "true" : "false");
        // Each click flips the flag, so a second click on the toggle closes an open list.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { opened = !opened; }));
        builder.AddContent(9, "Archivos ");
        builder.AddMarkupContent(10, "<span aria-hidden=\"true\">▾</span>");
        builder.CloseElement();

        if (opened)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "document-actions-list");

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "disabled", Busy);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(false)));
            builder.AddContent(17, "Ver XML");
            builder.CloseElement();

            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "disabled", Busy);
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(true)));
            builder.AddContent(23, "Ver PDF");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task Select(bool pdf)
    {
        // The list is closed before awaiting the parent, so it is already shut when the parent's
        // handler runs and triggers a re-render.
        opened = false;
        await Selected.InvokeAsync(pdf);
    }

    private void HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            opened = false;
    }

    protected override void OnParametersSet()
    {
        // Runs each time the parent passes parameters, so the list closes as soon as Busy turns
        // true, even if it was open.
        if (Busy)
            opened = false;
    }
}
