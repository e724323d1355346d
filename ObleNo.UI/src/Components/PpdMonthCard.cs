/*
 * Renders one month as a card: a header with the two-digit period number, the month name and an
 * optional incident count, then a table with one row per entry of Month.Amounts followed by
 * Month.Difference, then a footer of three buttons. Every part of the markup reads Month, so the
 * parent must supply it before the first render. The buttons hold no logic of their own. Each
 * passes Month.Number to its callback (Detail, Taxes or Periods), and the parent decides what
 * happens next.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public class PpdMonthCard: ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "article");
        __builder.AddAttribute(1, "class", "icon-card ppd-month");
        // This is true when at least one amount has a nonzero Count, so a month whose amounts all
        // carry zero CFDI renders with data-active false. The Difference row is not part of this
        // check.
        __builder.AddAttribute(2, "data-active", Month.Amounts.Any(static x => x.Count != 0));

        __builder.OpenElement(3, "header");

        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "muted");
        __builder.AddMarkupContent(7, "PERÍODO ");
        // Pads to two digits, so month 3 shows as "PERÍODO 03".
        __builder.AddContent(8, Month.Number.ToString("00"));
        __builder.CloseElement();

        __builder.OpenElement(9, "h2");
        __builder.AddContent(10, Month.Name);
        __builder.CloseElement();
        __builder.CloseElement();

        // The badge appears only for a positive count. Zero or negative values leave the header
        // with just the title block.
        if (Month.Incidents > 0)
        {
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", "ppd-incidence");
            __builder.AddContent(13, Month.Incidents);
            __builder.AddContent(14, " incidencias");
            __builder.CloseElement();
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(15, "\n    ");

        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "ppd-table-scroll");

        __builder.OpenElement(18, "table");
        __builder.AddAttribute(19, "class", "ppd-table");
        __builder.AddMarkupContent(20, "<thead><tr><th>Efecto</th><th>CFDI</th><th>Sin impuestos</th><th>Retenciones</th><th>Traslados</th><th>Total</th></tr></thead>");

        __builder.OpenElement(21, "tbody");
        // The Difference row is always appended after every amount, so the body has Amounts count
        // plus one rows.
        foreach (var amount in Month.Amounts.Append(Month.Difference))
        {
            __builder.OpenElement(22, "tr");
            __builder.AddAttribute(23, "data-effect", amount.Effect);
            // The effect name keys the row so the renderer can match rows across re-renders.
            // Effects must therefore be distinct, including the "Diferencia" row, because
            // duplicate sibling keys make the render fail.
            __builder.SetKey(amount.Effect);

            __builder.OpenElement(24, "th");
            // The difference row is recognised by its Effect text and shown verbatim. Any other
            // effect goes through DashboardPalette.Label.
            __builder.AddContent(25, amount.Effect == "Diferencia" ? amount.Effect : DashboardPalette.Label(amount.Effect));
            __builder.CloseElement();

            __builder.OpenElement(26, "td");
            __builder.AddAttribute(27, "class",
                GridValuePresentation.Css("NCfdi", amount.Effect == "Diferencia" ? 0 : amount.Count));
            __builder.OpenElement(28, "span");
            __builder.AddAttribute(29, "class", "grid-cell-value");
            __builder.AddContent(30, amount.Effect == "Diferencia" ? "—" : amount.Count.ToString("N0"));
            __builder.CloseElement();
            __builder.CloseElement();

            // The four money cells follow the header order: Net, Retained, Transferred, Total.
            // Reordering this array without the header would mislabel columns. Each value is
            // formatted as two-decimal currency in the current culture.
            foreach (var value in new[]
                     {
                         amount.Net, amount.Retained, amount.Transferred, amount.Total
                     })
            {
                __builder.OpenElement(31, "td");
                __builder.AddAttribute(32, "class", GridValuePresentation.Css("Total", value));
                __builder.OpenElement(33, "span");
                __builder.AddAttribute(34, "class", "grid-cell-value");
                __builder.AddContent(35, value.ToString("C2"));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(36, "\n    ");

        __builder.OpenElement(37, "footer");

        __builder.OpenComponent<IconButton>(38);
        // The lambda reads Month.Number at click time, so it reports the month currently bound,
        // not the one from the first render.
        __builder.AddComponentParameter(39, nameof(IconButton.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Detail.InvokeAsync(Month.Number)));
        __builder.AddAttribute(40, nameof(IconButton.ChildContent), (RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(41, "Integración");
        }
        ));
        __builder.CloseComponent();

        __builder.OpenComponent<IconButton>(42);
        __builder.AddComponentParameter(43, nameof(IconButton.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Taxes.InvokeAsync(Month.Number)));
        __builder.AddAttribute(44, nameof(IconButton.ChildContent), (RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(45, "Impuestos");
        }
        ));
        __builder.CloseComponent();

        __builder.OpenComponent<IconButton>(46);
        __builder.AddComponentParameter(47, nameof(IconButton.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Periods.InvokeAsync(Month.Number)));
        __builder.AddAttribute(48, nameof(IconButton.ChildContent), (RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(49, "Períodos de pago");
        }
        ));
        __builder.CloseComponent();

        __builder.CloseElement();

        __builder.CloseElement();
    }

    [Parameter] [EditorRequired] public PpdMonth Month { get; set; } = default!;

    [Parameter] public EventCallback<int> Detail { get; set; }
    [Parameter] public EventCallback<int> Taxes { get; set; }
    [Parameter] public EventCallback<int> Periods { get; set; }
}
