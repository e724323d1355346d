/*
 * Renders one fiscal period as a card with a header, the counts of valid and cancelled documents,
 * one row per amount line, and two buttons. The component keeps no state of its own. Every value
 * comes from parameters, and both buttons only report Number back through the Detail or Taxes
 * callback, leaving the parent to act on it.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class FiscalMonthCard : ComponentBase
{
    [Parameter] public int Number { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public int Incidents { get; set; }
    [Parameter] public int Vigentes { get; set; }
    [Parameter] public int Cancelados { get; set; }
    [Parameter] public IReadOnlyList<FiscalAmountLine> Figures { get; set; } = [];
    [Parameter] public EventCallback<int> Detail { get; set; }
    [Parameter] public EventCallback<int> Taxes { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, not counters, because the renderer diffs by them. The
    /// ones inside the loop repeat on each pass, which is expected. New elements need new unused
    /// numbers rather than renumbering the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "icon-card income-month");

        builder.OpenElement(2, "header");
        builder.OpenElement(3, "div");
        builder.OpenElement(4, "small");
        builder.AddMarkupContent(5, "PERÍODO ");
        // Format "00" pads to two digits, so 3 shows as 03 and 12 stays 12.
        builder.AddContent(6, Number.ToString("00"));
        builder.CloseElement();
        builder.OpenElement(7, "h2");
        builder.AddContent(8, Name);
        builder.CloseElement();
        builder.CloseElement();
        // The badge is left out entirely when the count is zero or negative.
        if (Incidents > 0)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "ppd-incidence");
            builder.AddContent(11, Incidents);
            builder.AddContent(12, " incidencias");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "income-status");
        builder.OpenElement(16, "span");
        builder.AddContent(17, "Vigentes ");
        builder.OpenElement(18, "strong");
        // A zero count gets the muted class, while any other value, negatives included, gets the
        // highlight class. N0 groups thousands by the current culture, so 1234 may read 1,234.
        builder.AddAttribute(19, "class", Vigentes != 0 ? "income-present" : "muted");
        builder.AddContent(20, Vigentes.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "span");
        builder.AddContent(22, "Cancelados ");
        builder.OpenElement(23, "strong");
        builder.AddAttribute(24, "class", Cancelados != 0 ? "income-cancelled" : "muted");
        builder.AddContent(25, Cancelados.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "dl");
        builder.AddAttribute(28, "class", "income-figures");
        foreach (var line in Figures)
        {
            builder.OpenElement(29, "div");
            // Only the line whose CampoOriginal is exactly "Total" gets a true flag, and Blazor
            // omits the attribute when the value is false.
            builder.AddAttribute(30, "data-total", line.CampoOriginal == "Total");
            // The key lets the renderer match rows across renders by CampoOriginal, so it must be
            // unique within Figures, because Blazor rejects duplicate sibling keys.
            builder.SetKey(line.CampoOriginal);
            builder.OpenElement(31, "dt");
            builder.AddContent(32, line.Concepto);
            builder.CloseElement();
            builder.OpenElement(33, "dd");
            builder.AddAttribute(34, "class", GridValuePresentation.Css(line.CampoOriginal, line.Importe));
            // C2 uses the current culture's currency symbol and two decimals.
            builder.AddContent(35, line.Importe.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n    ");

        builder.OpenElement(37, "footer");
        builder.OpenComponent<IconButton>(38);
        // The lambda reads Number when clicked, so it reports the value from the latest parameters
        // rather than the one from the first render.
        builder.AddComponentParameter(39, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Detail.InvokeAsync(Number)));
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(41, "Ver integración")));
        builder.CloseComponent();
        builder.OpenComponent<IconButton>(42);
        builder.AddComponentParameter(43, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Taxes.InvokeAsync(Number)));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(b => b.AddContent(45, "Desglose de impuestos")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
