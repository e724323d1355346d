/*
 * Shows tax lines built from Rows by PpdTaxPresentation.Lines in a FiscalDetailGrid, with a
 * checkbox that hides lines whose Ingresos, Egresos and Pagos are all zero. The built lines are
 * cached and rebuilt only when the parent passes a different Rows instance. The visible list is
 * recomputed whenever either the lines or the checkbox change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public class PpdTaxBreakdown: ComponentBase
{
    private IReadOnlyList<olstVisorSATInresosPPDTipoR>? previous;
    private IReadOnlyList<PpdTaxLine> lines = Array.Empty<PpdTaxLine>();
    private IReadOnlyList<PpdTaxLine> visible = Array.Empty<PpdTaxLine>();
    /// <summary>
    /// Starts true, so lines without values are hidden until the user unticks the box.
    /// </summary>
    private bool filtered = true;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "status-actions");
        __builder.OpenElement(2, "label");
        __builder.OpenElement(3, "input");
        __builder.AddAttribute(4, "type", "checkbox");
        __builder.AddAttribute(5, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(onlyValues));
        __builder.AddAttribute(6, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<bool>(this, __value => onlyValues = __value, onlyValues));
        __builder.SetUpdatesAttributeName("checked");
        __builder.CloseElement();
        __builder.AddContent(7, " Solo conceptos con valores");
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "<small class=\"muted\">Comparación por efecto. La diferencia conserva el signo de cada importe.</small>");
        __builder.CloseElement();

        __builder.AddMarkupContent(9, "\n");
        __builder.OpenComponent<FiscalDetailGrid<PpdTaxLine>>(10);
        __builder.AddComponentParameter(11, nameof(FiscalDetailGrid<PpdTaxLine>.Items), visible);
        __builder.AddComponentParameter(12, nameof(FiscalDetailGrid<PpdTaxLine>.Title), Title);
        __builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Compares by reference, not by content: an in-place change to the same list instance does
        // not rebuild the lines.
        if (ReferenceEquals(previous, Rows))
        {
            return;
        }
        previous = Rows;
        lines = PpdTaxPresentation.Lines(Rows);
        Filter();
    }

    private void Filter()
    {
        visible = filtered
            ? lines.Where(x => x.Ingresos != 0 || x.Egresos != 0 || x.Pagos != 0).ToArray()
            : lines;
    }

    /// <summary>
    /// The checkbox binds to this property so that each toggle runs Filter before the next render.
    /// Binding to the field directly would leave visible stale.
    /// </summary>
    private bool onlyValues
    {
        get => filtered;
        set
        {
            filtered = value;
            Filter();
        }
    }

    [Parameter]
    public IReadOnlyList<olstVisorSATInresosPPDTipoR> Rows { get; set; } = Array.Empty<olstVisorSATInresosPPDTipoR>();

    [Parameter]
    public string Title { get; set; } = "Impuestos PPD";
}
