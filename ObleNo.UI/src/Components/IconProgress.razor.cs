/*
 * Shows a labelled progress bar on a 0 to 100 scale.
 */
using Microsoft.AspNetCore.Components;
namespace ObleNo.UI.Components;
public class IconProgress : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "label");
        __builder.AddAttribute(1, "class", "icon-progress");
        __builder.OpenElement(2, "span");
        __builder.AddContent(3, Label);
        __builder.CloseElement();
        __builder.OpenElement(4, "progress");
        __builder.AddAttribute(5, "max", "100");
        // Only the bar's value is clamped, and the text keeps the raw Value, so 130 gives a full
        // bar with the text "130 %". That text inside progress appears only where the browser does
        // not draw the bar.
        __builder.AddAttribute(6, "value", Math.Clamp(Value, 0, 100));
        __builder.AddContent(7, Value);
        __builder.AddContent(8, " %");
        __builder.CloseElement();
        __builder.CloseElement();
    }
    [Parameter] public int Value { get; set; }
    [Parameter] public string Label { get; set; } = "Progreso";
}
