/*
 * Renders a titled list of comparison findings with a count in the header and one article per
 * item, in the order given. Each article carries the finding's Tone as a data-tone attribute for
 * styling and shows its Title and Detail as text.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace ObleNo.UI.Components;
public class DashboardComparisonFindings : ComponentBase {
    [Parameter] public IReadOnlyList<DashboardComparisonFinding> Items { get; set; } = Array.Empty<DashboardComparisonFinding>();
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "comparison-findings");
        // Points at the h3 id written in the markup below; the two strings must stay equal for the
        // section to take that heading as its accessible name.
        __builder.AddAttribute(2, "aria-labelledby", "comparison-findings-title");
        __builder.AddAttribute(3, "b-aeez25pg3c");
        __builder.OpenElement(4, "header");
        __builder.AddAttribute(5, "b-aeez25pg3c");
        __builder.AddMarkupContent(6, "<div b-aeez25pg3c><span b-aeez25pg3c>LECTURA EJECUTIVA</span><h3 id=\"comparison-findings-title\" b-aeez25pg3c>Variaciones que requieren atención</h3></div>");
        __builder.OpenElement(7, "small");
        __builder.AddAttribute(8, "b-aeez25pg3c");
        // The count comes from Items.Count, so an empty list shows 0 with the fixed plural suffix
        // above an empty list container.
        __builder.AddContent(9, Items.Count);
        __builder.AddContent(10, " hallazgo(s)");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "comparison-findings-list");
        __builder.AddAttribute(14, "b-aeez25pg3c");
        foreach (var finding in Items) {
            __builder.OpenElement(15, "article");
            __builder.AddAttribute(16, "data-tone", finding.Tone);
            __builder.AddAttribute(17, "b-aeez25pg3c");
            __builder.AddMarkupContent(18, "<span class=\"finding-indicator\" b-aeez25pg3c></span>");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "b-aeez25pg3c");
            __builder.OpenElement(21, "strong");
            __builder.AddAttribute(22, "b-aeez25pg3c");
            // AddContent inserts Title and Detail as text, so markup characters in them are shown
            // rather than parsed.
            __builder.AddContent(23, finding.Title);
            __builder.CloseElement();
            __builder.OpenElement(24, "p");
            __builder.AddAttribute(25, "b-aeez25pg3c");
            __builder.AddContent(26, finding.Detail);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
