/*
 * Renders one dashboard metric as a card showing its label, an IconGlyph symbol, the value
 * formatted with the metric's own format string, a detail line, an optional secondary value and an
 * optional IconButton action.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class IconKpiCard : ComponentBase
{
    /// <summary>
    /// A placeholder metric keeps rendering valid before the required parameter is supplied.
    /// </summary>
    [Parameter, EditorRequired] public DashboardKpi Metric { get; set; } = new("", 0, "N0", "primary", "", null, "");
    [Parameter] public string Glyph { get; set; } = "chart";
    [Parameter] public string ActionLabel { get; set; } = "Ver detalle";
    [Parameter] public bool ActionDisabled { get; set; }
    [Parameter] public EventCallback OnAction { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "icon-kpi");
        builder.AddAttribute(2, "data-tone", Metric.Tone);
        // This reads as Value != 0 || (Secondary is not null and not 0). The card counts as active
        // when either figure is non-zero.
        builder.AddAttribute(3, "data-active", Metric.Value != 0 || Metric.Secondary is not null and not 0);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "icon-kpi-heading");
        builder.OpenElement(6, "span");
        builder.AddContent(7, Metric.Label);
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "icon-kpi-symbol");
        builder.OpenComponent<IconGlyph>(10);
        builder.AddComponentParameter(11, "Name", Glyph);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "strong");
        builder.AddAttribute(14, "class", "icon-kpi-value");
        // The primary and secondary figures use the same Format string, so both render in the same
        // numeric style.
        builder.AddContent(15, Metric.Value.ToString(Metric.Format));
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n");

        builder.OpenElement(17, "small");
        builder.AddContent(18, Metric.Detail);
        builder.CloseElement();

        // The secondary block renders only when Secondary has a value, and a zero value is still
        // shown here.
        if (Metric.Secondary is { } secondary)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "icon-kpi-secondary");
            builder.OpenElement(21, "span");
            builder.AddContent(22, Metric.SecondaryLabel);
            builder.CloseElement();
            builder.OpenElement(23, "strong");
            builder.AddContent(24, secondary.ToString(Metric.Format));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The action button appears only when OnAction has a handler; ActionLabel serves as both
        // its text and its aria-label.
        if (OnAction.HasDelegate)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "icon-kpi-action");
            builder.OpenComponent<IconButton>(27);
            builder.AddComponentParameter(28, "Disabled", ActionDisabled);
            builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAction));
            builder.AddComponentParameter(30, "aria-label", ActionLabel);
            builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(content => content.AddContent(32, ActionLabel)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
