/*
 * Renders a loading indicator: a decorative spinner plus a text label inside a status region.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class IconLoader : ComponentBase
{
    [Parameter] public string Label { get; set; } = "Cargando…";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "icon-loader");
        // The status role lets assistive tools announce the label, while the spinner is
        // aria-hidden so only the text is read.
        builder.AddAttribute(2, "role", "status");
        builder.AddMarkupContent(3, "<span class=\"spinner\" aria-hidden=\"true\"></span>");
        builder.OpenElement(4, "span");
        builder.AddContent(5, Label);
        builder.CloseElement();
        builder.CloseElement();
    }
}
