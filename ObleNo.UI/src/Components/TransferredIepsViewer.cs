/*
 * Renders two side-by-side panels from a TransferredIepsPresentation: incomes and expenses PUE,
 * with a count and subtotal figures, and payments, with a count only. Each panel has an export
 * IconButton and an IepsIntegrationRows child. The button raises Export with its panel's
 * IvaIntegrationSource and is disabled while Busy or when that panel's count is zero. The child
 * receives the same presentation, its panel's source and the Busy flag, and forwards its detail
 * requests through Detail. The outer div is focusable and turns numpad key combinations into the
 * same Export calls.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// IEPS viewer with an income/expense PUE panel and a payments panel, each with its own
/// export button (Alt+1 and Alt+2) and integration rows.
/// </summary>
public class TransferredIepsViewer : ComponentBase
{
    [Parameter, EditorRequired]
    public TransferredIepsPresentation Presentation { get; set; } = null!;

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<IepsDetailRequest> Detail { get; set; }

    [Parameter]
    public EventCallback<IvaIntegrationSource> Export { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tax-iva-viewer tax-ieps-viewer");
        // A tabindex of 0 makes the div focusable, which it must be to receive the keydown events
        // that HandleKey reads.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tax-iva-columns");

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "tax-iva-panel");
        builder.AddAttribute(8, "aria-label", "Ingresos y egresos PUE IEPS");
        builder.OpenElement(9, "header");
        builder.OpenElement(10, "h3");
        builder.AddContent(11, "Ingresos-Egresos ");
        builder.AddContent(12, Presentation.Direction);
        builder.AddContent(13, " PUE");
        builder.CloseElement();
        // ExportButton uses sequences 14 to 17, which is why the stats block starts at 20.
        ExportButton(builder, 14, Busy || Presentation.IncomeCount == 0, IvaIntegrationSource.Income, "Exportar · Alt+1");
        builder.CloseElement();
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "tax-iva-stats");
        // Stat takes object, so the count is rendered through its own string conversion, while the
        // money amounts are pre-formatted as currency in the current culture.
        Stat(builder, 22, "Número de CFDI vigentes", Presentation.IncomeCount);
        Stat(builder, 26, "SubTotal", Presentation.Subtotal.ToString("C2"));
        Stat(builder, 30, "Descuentos", Presentation.Discounts.ToString("C2"));
        Stat(builder, 34, "SubTotal - Descuentos", Presentation.NetSubtotal.ToString("C2"));
        builder.CloseElement();
        // IntegrationRows uses sequences 39 to 43, which stay below the 45 of the next section.
        IntegrationRows(builder, 39, IvaIntegrationSource.Income);
        builder.CloseElement();

        builder.OpenElement(45, "section");
        builder.AddAttribute(46, "class", "tax-iva-panel");
        builder.AddAttribute(47, "aria-label", "Pagos IEPS");
        builder.OpenElement(48, "header");
        builder.OpenElement(49, "h3");
        builder.AddContent(50, "Pagos ");
        builder.AddContent(51, Presentation.Direction);
        builder.CloseElement();
        // The payments button uses sequences 52 to 55, and its stats block starts at 58.
        ExportButton(builder, 52, Busy || Presentation.PaymentCount == 0, IvaIntegrationSource.Payment, "Exportar · Alt+2");
        builder.CloseElement();
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "tax-iva-stats");
        Stat(builder, 60, "Número de CFDI vigentes", Presentation.PaymentCount);
        builder.CloseElement();
        IntegrationRows(builder, 65, IvaIntegrationSource.Payment);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void ExportButton(RenderTreeBuilder builder, int sequence, bool disabled, IvaIntegrationSource source, string text)
    {
        builder.OpenComponent<IconButton>(sequence);
        // The disabled state and the click handler are handed to IconButton as component
        // parameters; the button itself decides how to honour Disabled.
        builder.AddComponentParameter(sequence + 1, "Disabled", disabled);
        builder.AddComponentParameter(sequence + 2, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Export.InvokeAsync(source)));
        // The label is passed as the ChildContent fragment.
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a label in a span and a value in a strong, inside a div that uses five sequence
    /// numbers.
    /// </summary>
    private static void Stat(RenderTreeBuilder builder, int sequence, string label, object value)
    {
        builder.OpenElement(sequence, "div");
        builder.OpenElement(sequence + 1, "span");
        builder.AddContent(sequence + 2, label);
        builder.CloseElement();
        builder.OpenElement(sequence + 3, "strong");
        builder.AddContent(sequence + 4, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void IntegrationRows(RenderTreeBuilder builder, int sequence, IvaIntegrationSource source)
    {
        builder.OpenComponent<IepsIntegrationRows>(sequence);
        builder.AddComponentParameter(sequence + 1, "Presentation", Presentation);
        builder.AddComponentParameter(sequence + 2, "Source", source);
        builder.AddComponentParameter(sequence + 3, "Busy", Busy);
        // Re-wraps the parent's Detail callback with this component as the receiver before passing
        // it to the child.
        builder.AddComponentParameter(sequence + 4, "Detail", EventCallback.Factory.Create<IepsDetailRequest>(this, Detail));
        builder.CloseComponent();
    }

    /// <summary>
    /// Matches the physical key codes Numpad1 and Numpad2 with Alt held; top-row digits give other
    /// codes and do not match. Any other key completes without doing anything.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e is { AltKey: true, Code: "Numpad1" }
        ? Export.InvokeAsync(IvaIntegrationSource.Income)
        : e is { AltKey: true, Code: "Numpad2" }
            ? Export.InvokeAsync(IvaIntegrationSource.Payment)
            : Task.CompletedTask;
}
