/*
 * Renders a card with document and amount totals from the Items parameter, plus a table with one
 * row per document-type and status group. A selected group is reported through the Open callback.
 * Both totals are summed from Items during each render, so they follow the list passed in without
 * stored state. The tree has the header and totals first, then either an empty-state message or a
 * keyed row per item. Each row ends with its indicator counters and an action button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// Presenta el resumen analítico de comprobantes SAT agrupados por tipo y estatus.
/// </summary>
public class GardabexCfdiSummary : ComponentBase
{
    /// <summary>
    /// Resuelve la propiedad Items según las reglas del dominio GARDABEX.
    /// </summary>
    [Parameter] public IReadOnlyList<GardabexCfdiSummaryItem> Items { get; set; } = Array.Empty<GardabexCfdiSummaryItem>();

    /// <summary>
    /// Abre el integrador correspondiente al conjunto conciliado seleccionado.
    /// </summary>
    [Parameter] public EventCallback<GardabexCfdiSummaryItem> Open { get; set; }

    /// <summary>
    /// Hace referencia al total documentos utilizado por el integrador GARDABEX.
    /// </summary>
    private int TotalDocuments => Items.Sum(item => item.Count);

    /// <summary>
    /// Hace referencia al total importe utilizado por el integrador GARDABEX.
    /// </summary>
    private decimal TotalAmount => Items.Sum(item => item.Total);

    /// <summary>
    /// Construye la tarjeta de totales y la tabla de comprobantes por tipo y estatus.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "gardabex-summary-block gardabex-cfdi-summary");

        builder.OpenElement(2, "article");
        builder.AddAttribute(3, "class", "gardabex-summary-card");
        builder.OpenElement(4, "header");
        builder.OpenElement(5, "div");
        builder.AddMarkupContent(6, "<span>INFORMACIÓN CFDI</span>");
        builder.AddMarkupContent(7, "<h2>Comprobantes por tipo y estatus</h2>");
        builder.OpenElement(8, "p");
        // This counts groups, not documents. The document total is shown separately in the totals
        // list.
        builder.AddContent(9, Items.Count.ToString("N0"));
        builder.AddContent(10, " agrupaciones fiscales");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "dl");
        builder.AddAttribute(12, "class", "gardabex-summary-totals");
        builder.OpenElement(13, "div");
        builder.AddMarkupContent(14, "<dt>Total CFDI</dt>");
        builder.OpenElement(15, "dd");
        // TotalDocuments sums each group's Count with integer Enumerable.Sum. That sum is checked
        // and throws OverflowException above int.MaxValue. An empty list gives 0.
        builder.AddContent(16, TotalDocuments.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "div");
        builder.AddMarkupContent(18, "<dt>Total SAT</dt>");
        builder.OpenElement(19, "dd");
        // TotalAmount sums the groups' decimal Total values. For example, groups of 1,200.50 and
        // 799.50 display as 2,000.00 in the current culture's currency format.
        builder.AddContent(20, TotalAmount.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Closes the totals list and then the header, so the message or table below lands inside
        // the article card.
        builder.CloseElement();

        // With no groups only the message renders, and both totals above still show zero.
        if (Items.Count == 0)
        {
            builder.AddMarkupContent(21, "<div class=\"gardabex-summary-empty\">No existen CFDI conciliados para el período.</div>");
        }
        else
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "gardabex-summary-scroll");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "gardabex-summary-table");
            builder.AddAttribute(26, "role", "table");
            builder.AddAttribute(27, "aria-label", "Comprobantes por tipo y estatus");
            // There are six header cells, and they must keep the same order as the six cells each
            // row emits below.
            builder.AddMarkupContent(28, "<div class=\"gardabex-summary-table-head\" role=\"row\"><span>Tipo de comprobante</span><span>Estatus</span><span>Total CFDI</span><span>Total SAT</span><span>Indicadores</span><span>Acciones</span></div>");
            foreach (var item in Items)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "gardabex-summary-row");
                builder.AddAttribute(31, "role", "row");
                // Rows are keyed by item.Key so they stay matched to their groups across renders.
                // Keys must be unique, because Blazor rejects duplicate sibling keys.
                builder.SetKey(item.Key);

                builder.OpenElement(32, "strong");
                builder.AddAttribute(33, "class", "document-type");
                builder.AddContent(34, item.DocumentType);
                builder.CloseElement();

                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "class", "status");
                builder.AddContent(37, item.Status);
                builder.CloseElement();

                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "amount count");
                // The per-row counts add up to the Total CFDI figure in the card, because that
                // figure sums the same Count values.
                builder.AddContent(40, item.Count.ToString("N0"));
                builder.CloseElement();

                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "amount");
                builder.AddContent(43, item.Total.ToString("C2"));
                builder.CloseElement();

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "distribution");
                // Each indicator renders as a bold count followed by its label. An empty
                // Indicators list leaves the cell empty.
                foreach (GardabexSummaryCounter counter in item.Indicators)
                {
                    builder.OpenElement(46, "span");
                    // Indicator labels are also the keys, so they must be distinct within one
                    // group.
                    builder.SetKey(counter.Label);
                    builder.OpenElement(47, "b");
                    builder.AddContent(48, counter.Count.ToString("N0"));
                    builder.CloseElement();
                    builder.AddContent(49, counter.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "actions");
                builder.OpenComponent<IconButton>(52);
                // Each iteration captures its own item, so the button hands that group to Open.
                // This component is the receiver, so it re-renders after the handler finishes.
                builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open.InvokeAsync(item)));
                // The child fragment has its own builder, so sequence 55 does not clash with the
                // outer numbers.
                builder.AddAttribute(54, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(55, "Ver integración")));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the article and then the section, matching the first two elements opened.
        builder.CloseElement();
        builder.CloseElement();
    }
}
