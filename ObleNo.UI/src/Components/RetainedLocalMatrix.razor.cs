/*
 * Renders a card with a one-row table of retained local tax totals for issued and received
 * documents, followed by two groups of buttons, one per direction. Each group's buttons raise
 * either the Integration or the Detail callback with the literal Emitidos or Recibidos, and the
 * parent decides which view to open. Both buttons in a group are disabled while Busy or when that
 * direction's amount is zero. The component only formats the two values it receives and keeps no
 * state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class RetainedLocalMatrix : ComponentBase
{
    /// <summary>
    /// Title is used only as the card's aria-label; the visible heading is fixed markup.
    /// </summary>
    [Parameter] public string Title { get; set; } = "Impuestos locales";

    [Parameter] public decimal Issued { get; set; }

    [Parameter] public decimal Received { get; set; }

    [Parameter] public bool Busy { get; set; }

    [Parameter] public EventCallback<string> Integration { get; set; }

    [Parameter] public EventCallback<string> Detail { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "icon-card tax-summary-card tax-local-card retained-local-card");
        builder.AddAttribute(2, "aria-label", Title);
        // The static header is emitted as a single markup frame, which the renderer treats as one
        // unit instead of comparing it element by element.
        builder.AddMarkupContent(3, "<header><div><small>Impuesto retenido</small>\n            <h2>Local</h2></div></header>\n\n    ");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tax-summary-scroll");
        builder.OpenElement(6, "table");
        builder.AddMarkupContent(7, "<thead><tr><th>Concepto</th>\n                    <th>Tipo</th>\n                    <th>Emitidos</th>\n                    <th>Recibidos</th></tr></thead>\n            ");
        builder.OpenElement(8, "tbody");
        builder.OpenElement(9, "tr");
        builder.AddMarkupContent(10, "<td>Impuesto Local</td>\n                    ");
        builder.AddMarkupContent(11, "<td>Impuesto</td>\n                    ");
        builder.OpenElement(12, "td");
        // Zero gets the grid-zero style, and any nonzero amount, including a negative one, gets
        // grid-positive. The amount is formatted with C2, the current culture's currency format
        // with two decimals.
        builder.AddAttribute(13, "class", Issued == decimal.Zero ? "grid-zero" : "grid-positive");
        builder.AddContent(14, Issued.ToString("C2"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n                    ");
        builder.OpenElement(16, "td");
        builder.AddAttribute(17, "class", Received == decimal.Zero ? "grid-zero" : "grid-positive");
        builder.AddContent(18, Received.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n    ");

        // The Emitidos and Recibidos groups differ only in the amount that disables them and the
        // string they send to the callbacks.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "tax-local-drilldown-actions");

        builder.OpenElement(22, "div");
        builder.AddMarkupContent(23, "<span>Emitidos</span>\n            ");
        builder.OpenComponent<IconButton>(24);
        builder.AddComponentParameter(25, "Variant", "secondary");
        // This is disabled on a zero Issued amount, the same condition that gives the table cell
        // its grid-zero style, so a direction with nothing retained offers no drill-down.
        builder.AddComponentParameter(26, "Disabled", Busy || Issued == decimal.Zero);
        // The secondary button raises Integration and the primary button below raises Detail, both
        // with Emitidos. This string is the only thing the parent receives to tell the two
        // directions apart.
        builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Integration.InvokeAsync("Emitidos")));
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(29, "Ver integración")));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n            ");
        builder.OpenComponent<IconButton>(31);
        builder.AddComponentParameter(32, "Variant", "primary");
        builder.AddComponentParameter(33, "Disabled", Busy || Issued == decimal.Zero);
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Detail.InvokeAsync("Emitidos")));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(36, "Ver integración detalle")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenElement(38, "div");
        builder.AddMarkupContent(39, "<span>Recibidos</span>\n            ");
        builder.OpenComponent<IconButton>(40);
        builder.AddComponentParameter(41, "Variant", "secondary");
        // Uses the same disabling rule as the issued group, based on Received.
        builder.AddComponentParameter(42, "Disabled", Busy || Received == decimal.Zero);
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Integration.InvokeAsync("Recibidos")));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(45, "Ver integración")));
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\n            ");
        builder.OpenComponent<IconButton>(47);
        builder.AddComponentParameter(48, "Variant", "primary");
        builder.AddComponentParameter(49, "Disabled", Busy || Received == decimal.Zero);
        builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Detail.InvokeAsync("Recibidos")));
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(52, "Ver integración detalle")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
