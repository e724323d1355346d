/*
 * Renders an accounting summary card and a per-account table from the Items parameter, and sends
 * the row the user picks back through the Open callback. The totals are computed again from Items
 * each time they are read while the tree is built, so the card matches the current list without
 * any stored state. The tree is built in a fixed order: the header with its totals first, then
 * either an empty-state message or a keyed table with one row per item. Each row has its own
 * button that passes that item to Open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// Presenta el resumen contable por cuenta con los totales de debe, haber y saldo.
/// </summary>
public class GardabexAccountingSummary : ComponentBase
{
    /// <summary>
    /// Resuelve la propiedad Items según las reglas del dominio GARDABEX.
    /// </summary>
    [Parameter] public IReadOnlyList<GardabexAccountingSummaryItem> Items { get; set; } = Array.Empty<GardabexAccountingSummaryItem>();

    /// <summary>
    /// Abre el integrador correspondiente al conjunto conciliado seleccionado.
    /// </summary>
    [Parameter] public EventCallback<GardabexAccountingSummaryItem> Open { get; set; }

    /// <summary>
    /// Hace referencia al total débito utilizado por el integrador GARDABEX.
    /// </summary>
    private decimal TotalDebit => Items.Sum(item => item.Debit);

    /// <summary>
    /// Hace referencia al total haber utilizado por el integrador GARDABEX.
    /// </summary>
    private decimal TotalCredit => Items.Sum(item => item.Credit);

    /// <summary>
    /// Hace referencia al saldo total, calculado como debe menos haber.
    /// </summary>
    private decimal TotalBalance => TotalDebit - TotalCredit;

    /// <summary>
    /// Construye la tarjeta de totales y la tabla de integración por cuenta contable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Blazor's diff uses these sequence numbers to match frames between renders, so they must
        // be constant literals that increase in source order. New frames need new numbers; do not
        // renumber the existing ones.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "gardabex-summary-block gardabex-accounting-summary");

        builder.OpenElement(2, "article");
        builder.AddAttribute(3, "class", "gardabex-summary-card");
        builder.OpenElement(4, "header");
        builder.OpenElement(5, "div");
        builder.AddMarkupContent(6, "<span>INFORMACIÓN CONTABLE</span>");
        builder.AddMarkupContent(7, "<h2>Integración por cuenta contable</h2>");
        builder.OpenElement(8, "p");
        // N0 formats the count with group separators and no decimals, so 1234 accounts appear as
        // 1,234 in an en-US culture.
        builder.AddContent(9, Items.Count.ToString("N0"));
        builder.AddContent(10, " cuentas conciliadas");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "dl");
        builder.AddAttribute(12, "class", "gardabex-summary-totals");
        builder.OpenElement(13, "div");
        builder.AddMarkupContent(14, "<dt>Debe</dt>");
        builder.OpenElement(15, "dd");
        // TotalDebit sums Items on every access. An empty list sums to 0, so the card shows zero
        // amounts rather than failing. C2 applies the current culture's currency symbol with two
        // decimals.
        builder.AddContent(16, TotalDebit.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(17, "div");
        builder.AddMarkupContent(18, "<dt>Haber</dt>");
        builder.OpenElement(19, "dd");
        builder.AddContent(20, TotalCredit.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "div");
        // TotalBalance is debit minus credit and reads both sums again. For example, 1,500.00
        // debit against 2,000.00 credit gives -500.00, so the flag is true. Blazor renders a true
        // bool attribute and omits a false one, so styling can test for its presence.
        builder.AddAttribute(22, "data-negative", TotalBalance < 0m);
        builder.AddMarkupContent(23, "<dt>Saldo</dt>");
        builder.OpenElement(24, "dd");
        builder.AddContent(25, TotalBalance.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // This closes the header. The empty message or the table below is emitted inside the
        // article card, which closes only at the end.
        builder.CloseElement();

        // With no items only the message is emitted, and the totals above still render as zero.
        if (Items.Count == 0)
        {
            builder.AddMarkupContent(26, "<div class=\"gardabex-summary-empty\">No existen movimientos contables para el período.</div>");
        }
        else
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "gardabex-summary-scroll");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "gardabex-summary-table");
            builder.AddAttribute(31, "role", "table");
            builder.AddAttribute(32, "aria-label", "Integración por cuenta contable");
            // These header cells are static markup and must stay in the same order as the six
            // cells each row emits below.
            builder.AddMarkupContent(33, "<div class=\"gardabex-summary-table-head\" role=\"row\"><span>Cuenta contable</span><span>Debe</span><span>Haber</span><span>Saldo</span><span>Semáforos</span><span>Acciones</span></div>");
            foreach (var item in Items)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "gardabex-summary-row");
                builder.AddAttribute(36, "role", "row");
                // Each row is keyed by item.Key so the diff keeps rows matched to their items when
                // the list is reordered. Keys must be unique among rows, because Blazor rejects
                // duplicate sibling keys.
                builder.SetKey(item.Key);

                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "account");
                builder.OpenElement(39, "strong");
                builder.AddContent(40, item.Account);
                builder.CloseElement();
                builder.OpenElement(41, "small");
                builder.AddContent(42, item.Description);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "amount");
                builder.AddContent(45, item.Debit.ToString("C2"));
                builder.CloseElement();

                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "amount");
                builder.AddContent(48, item.Credit.ToString("C2"));
                builder.CloseElement();

                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "class", "amount balance");
                // The row flag uses the item's own Balance rather than recomputing debit minus
                // credit, so it follows whatever Balance the item carries.
                builder.AddAttribute(51, "data-negative", item.Balance < 0m);
                builder.AddContent(52, item.Balance.ToString("C2"));
                builder.CloseElement();

                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "distribution");
                // Each counter renders as a bold count followed by its label. An empty
                // TrafficLights leaves the distribution cell empty.
                foreach (GardabexSummaryCounter counter in item.TrafficLights)
                {
                    builder.OpenElement(55, "span");
                    // Counter labels are also the keys, so labels must be distinct within one
                    // row's TrafficLights.
                    builder.SetKey(counter.Label);
                    builder.OpenElement(56, "b");
                    builder.AddContent(57, counter.Count.ToString("N0"));
                    builder.CloseElement();
                    builder.AddContent(58, counter.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "actions");
                builder.OpenComponent<IconButton>(61);
                // The foreach variable is new on each iteration, so every button's lambda passes
                // its own row item to Open. The component is the callback receiver, so it
                // re-renders after the handler completes.
                builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open.InvokeAsync(item)));
                // The child fragment renders into its own builder, so its sequence number 64 is
                // independent of the outer numbering.
                builder.AddAttribute(63, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(64, "Ver integración")));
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
