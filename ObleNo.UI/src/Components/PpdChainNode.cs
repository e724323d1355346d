/*
 * Renders one document in the PPD chain as a clickable button that reports its Node through
 * OnSelect. It shows the title and status, the subtitle, an optional fiscal-risk block, a
 * shortened UUID and the amount. The selected and risk states are exposed as data attributes and
 * through aria-pressed for styling and assistive technology. The component keeps no state; the
 * parent decides which node is Selected.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class PpdChainNode : ComponentBase
{
    /// <summary>
    /// Marked EditorRequired and silenced with null!. Rendering without a Node throws at the first
    /// Node.Tone access.
    /// </summary>
    [Parameter, EditorRequired] public PpdChainDocument Node { get; set; } = null!;
    [Parameter] public bool Selected { get; set; }
    [Parameter] public EventCallback<PpdChainDocument> OnSelect { get; set; }
    [Parameter] public string FiscalRisk { get; set; } = "";
    /// <summary>
    /// Both the data-risk attribute and the risk block use this check, so they always agree.
    /// </summary>
    private bool HasFiscalRisk => !string.IsNullOrWhiteSpace(FiscalRisk);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "ppd-chain-node");
        builder.AddAttribute(3, "data-tone", Node.Tone);
        // Blazor writes a bool attribute as present when true and leaves it out when false, so
        // styling must test whether data-selected and data-risk exist, not their value.
        builder.AddAttribute(4, "data-selected", Selected);
        builder.AddAttribute(5, "data-risk", HasFiscalRisk);
        // aria-pressed is given as the strings "true" and "false" because a bool false would leave
        // the attribute out, and assistive technology needs the explicit "false".
        builder.AddAttribute(6, "aria-pressed", Selected ? "true" : "false");
        builder.AddAttribute(7, "title", $"{Node.Title} · {Node.Subtitle}");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(Node)));

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "ppd-chain-node-layout");
        // The rail markup has no text; it is a fixed, decorative structure added as raw markup.
        builder.AddMarkupContent(11, "<span class=\"ppd-chain-node-rail\"><span></span></span>\n");

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "ppd-chain-node-body");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "ppd-chain-node-heading");
        builder.OpenElement(16, "strong");
        builder.AddContent(17, Node.Title);
        builder.CloseElement();
        builder.OpenElement(18, "small");
        builder.AddContent(19, Node.Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "ppd-chain-node-id");
        builder.AddContent(22, Node.Subtitle);
        builder.CloseElement();

        if (HasFiscalRisk)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "ppd-chain-node-risk");
            builder.OpenComponent<IconGlyph>(25);
            builder.AddComponentParameter(26, "Name", "warning");
            builder.CloseComponent();
            builder.AddMarkupContent(27, "<strong>Riesgo fiscal</strong>");
            builder.OpenElement(28, "span");
            builder.AddContent(29, FiscalRisk);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "ppd-chain-node-meta");
        builder.OpenElement(32, "span");
        // The UUID is shortened for the compact row; the full title and subtitle stay available
        // through the title attribute.
        builder.AddContent(33, Short(Node.Source.UUID));
        builder.CloseElement();
        builder.OpenElement(34, "strong");
        // Uses the current culture's currency format, like the inspector panel, so both show the
        // amount the same way.
        builder.AddContent(35, Node.Amount.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Strings longer than 18 characters keep their first 10 and last 6 characters around an
    /// ellipsis. A 36-character UUID becomes 10 + 1 + 6 = 17 characters, and anything of 18
    /// characters or fewer is returned unchanged.
    /// </summary>
    private static string Short(string value) => value.Length > 18 ? $"{value[..10]}…{value[^6..]}" : value;
}
