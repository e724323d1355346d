/*
 * Renders two side-by-side panels that summarize retained IEPS: one for income and expense rows
 * and one for payment rows. Each panel shows a CFDI count, totals summed from the rows on every
 * render, and Base and Impuesto IEPS rows. The component keeps no data of its own; it only sums
 * what the parent passes in and raises callbacks. The export buttons and the Alt shortcuts raise
 * Export with the panel's IvaIntegrationSource. Each tax row's Integración button raises Detail
 * with that same source, and the parent acts on it.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObleNo.UI.Components;

public class RetainedIepsViewer : ComponentBase
{
    [Parameter] public IReadOnlyList<olstVisorSATIngresosRDetalle> Incomes { get; set; } = System.Array.Empty<olstVisorSATIngresosRDetalle>();

    [Parameter] public IReadOnlyList<olstVisorSATPagosRDetalle> Payments { get; set; } = System.Array.Empty<olstVisorSATPagosRDetalle>();

    [Parameter] public string Direction { get; set; } = "";

    [Parameter] public bool Busy { get; set; }

    [Parameter] public EventCallback<IvaIntegrationSource> Detail { get; set; }

    [Parameter] public EventCallback<IvaIntegrationSource> Export { get; set; }

    /// <summary>
    /// Only the exact strings Emitidos or Recibidos appear in the panel headings; any other value,
    /// including the empty default, shows Sin dirección.
    /// </summary>
    private string DirectionText => Direction is "Emitidos" or "Recibidos" ? Direction : "Sin dirección";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tax-iva-viewer tax-ieps-viewer");
        // Keydown is handled on the outer div, so the shortcuts fire only while focus is inside
        // the viewer, because the event bubbles up from a focused descendant.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tax-iva-columns");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "tax-iva-panel");
        builder.AddAttribute(7, "aria-label", "Ingresos y egresos IEPS retenido");
        builder.OpenElement(8, "header");
        builder.OpenElement(9, "h3");
        builder.AddContent(10, "Ingresos-Egresos ");
        builder.AddContent(11, DirectionText);
        builder.AddContent(12, " PUE");
        builder.CloseElement();
        builder.OpenComponent<IconButton>(13);
        // The export button is disabled while Busy or when there are no income rows.
        builder.AddComponentParameter(14, "Disabled", Busy || Incomes.Count == 0);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportIncome));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(17, "Exportar · Alt+1")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "tax-iva-stats");
        builder.OpenElement(20, "div");
        builder.AddMarkupContent(21, "<span>Número de CFDI vigentes</span>");
        builder.OpenElement(22, "strong");
        // This counts every row passed in; the component does no filtering of its own.
        builder.AddContent(23, Incomes.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddMarkupContent(25, "<span>SubTotal</span>");
        builder.OpenElement(26, "strong");
        // The sums are recomputed on each render. On an empty list Sum yields 0, which is shown as
        // a zero amount in the current culture's C2 currency format.
        builder.AddContent(27, Incomes.Sum(x => x.SubTotal).ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(28, "div");
        builder.AddMarkupContent(29, "<span>Descuentos</span>");
        builder.OpenElement(30, "strong");
        builder.AddContent(31, Incomes.Sum(x => x.Descuento).ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(32, "div");
        builder.AddMarkupContent(33, "<span>SubTotal - Descuentos</span>");
        builder.OpenElement(34, "strong");
        builder.AddContent(35, Incomes.Sum(x => x.SubTotalNeto).ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The income tax rows use the summed retained IEPS base and tax. For example, rows with
        // bases 100 and 50 and taxes 8 and 4 give Base IEPS 150 and Impuesto IEPS 12.
        builder.AddContent(36, TaxRows(IvaIntegrationSource.Income, Incomes.Sum(x => x.TotalRetencionesBaseIEPS), Incomes.Sum(x => x.TotalRetencionesIEPS)));
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");

        builder.OpenElement(38, "section");
        builder.AddAttribute(39, "class", "tax-iva-panel");
        builder.AddAttribute(40, "aria-label", "Pagos IEPS retenido");
        builder.OpenElement(41, "header");
        builder.OpenElement(42, "h3");
        builder.AddContent(43, "Pagos ");
        builder.AddContent(44, DirectionText);
        builder.CloseElement();
        builder.OpenComponent<IconButton>(45);
        builder.AddComponentParameter(46, "Disabled", Busy || Payments.Count == 0);
        builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPayments));
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(49, "Exportar · Alt+2")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "tax-iva-stats");
        builder.OpenElement(52, "div");
        builder.AddMarkupContent(53, "<span>Número de CFDI vigentes</span>");
        builder.OpenElement(54, "strong");
        builder.AddContent(55, Payments.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(56, "div");
        builder.AddMarkupContent(57, "<span>IEPS retenido</span>");
        builder.OpenElement(58, "strong");
        // The payments panel has no subtotal figures. Its IEPS retenido stat is the same sum shown
        // later as Impuesto IEPS in its tax rows.
        builder.AddContent(59, Payments.Sum(x => x.TotalRetencionesIEPS).ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddContent(60, TaxRows(IvaIntegrationSource.Payment, Payments.Sum(x => x.TotalRetencionesBaseIEPS), Payments.Sum(x => x.TotalRetencionesIEPS)));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private Task ExportIncome() => Export.InvokeAsync(IvaIntegrationSource.Income);

    private Task ExportPayments() => Export.InvokeAsync(IvaIntegrationSource.Payment);

    /// <summary>
    /// An export is triggered only when Alt is held together with a key whose code is Numpad1 or
    /// Numpad2; any other key returns an already completed task.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e.AltKey && e.Code == "Numpad1"
        ? ExportIncome()
        : e.AltKey && e.Code == "Numpad2"
            ? ExportPayments()
            : Task.CompletedTask;

    /// <summary>
    /// Returned as a RenderFragment, so the panel inserts both rows as one content item. The source
    /// is passed down so each row's button reports which panel it belongs to.
    /// </summary>
    private RenderFragment TaxRows(IvaIntegrationSource source, decimal baseAmount, decimal taxAmount) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tax-iva-rows");
        AddRow(builder, 2, "Base IEPS", baseAmount, source);
        AddRow(builder, 12, "Impuesto IEPS", taxAmount, source);
        builder.CloseElement();
    };

    /// <summary>
    /// Writes one labelled amount and its Integración button, using sequence as the base for every
    /// frame number it emits.
    /// </summary>
    private void AddRow(RenderTreeBuilder builder, int sequence, string label, decimal amount, IvaIntegrationSource source)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "tax-iva-row");
        builder.OpenElement(sequence + 2, "span");
        builder.AddContent(sequence + 3, label);
        builder.CloseElement();
        builder.OpenElement(sequence + 4, "strong");
        // A zero amount gets the grid-zero class; any other value, including a negative one, gets
        // grid-positive.
        builder.AddAttribute(sequence + 5, "class", amount == decimal.Zero ? "grid-zero" : "grid-positive");
        builder.AddContent(sequence + 6, amount.ToString("C2"));
        builder.CloseElement();
        builder.OpenElement(sequence + 7, "div");
        builder.AddAttribute(sequence + 8, "class", "tax-iva-row-actions");
        builder.OpenElement(sequence + 9, "button");
        builder.AddAttribute(sequence + 10, "type", "button");
        // The Integración button is disabled while Busy or when the amount is exactly zero.
        builder.AddAttribute(sequence + 11, "disabled", Busy || amount == decimal.Zero);
        // The lambda captures source, so a click raises Detail with Income or Payment depending on
        // which panel built this row.
        builder.AddAttribute(sequence + 12, "onclick", EventCallback.Factory.Create(this, () => Detail.InvokeAsync(source)));
        builder.AddContent(sequence + 13, "Integración");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
