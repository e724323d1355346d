/*
 * Lists the payment periods of one month, one table row per entry in Rows. Each row shows the
 * payment year and period, the effect label, the CFDI count and four amounts, plus a button that
 * raises Selected with that row's year and period. Below the table, a collapsible details section
 * hands the same Rows and Title to FiscalDetailGrid for the full column set and export. The
 * component keeps no state and re-renders from whatever Rows the parent passes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public class PpdPaymentPeriods: ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ppd-table-scroll");

        __builder.OpenElement(2, "table");
        __builder.AddAttribute(3, "class", "ppd-table");
        __builder.AddMarkupContent(4, "<thead><tr><th>Pago</th><th>Efecto</th><th>CFDI</th><th>Sin impuestos</th><th>Retenciones</th><th>Traslados</th><th>Total</th><th>Detalle</th></tr></thead>");

        __builder.OpenElement(5, "tbody");
        foreach (var row in Rows)
        {
            __builder.OpenElement(6, "tr");
            // Keys by the row object itself, so rows are matched across renders by the row
            // instances. The same row appearing twice in Rows would break the render.
            __builder.SetKey(row);

            __builder.OpenElement(7, "th");
            __builder.AddContent(8, row.EjercicioPago);
            __builder.AddContent(9, " / ");
            // The period pads to two digits, so period 7 shows as "/ 07" after the year.
            __builder.AddContent(10, row.PeriodoPago.ToString("00"));
            __builder.CloseElement();

            __builder.OpenElement(11, "td");
            __builder.AddContent(12, DashboardPalette.Label(row.TipoDeComprobante));
            __builder.CloseElement();

            __builder.OpenElement(13, "td");
            __builder.AddContent(14, row.NCfdi.ToString("N0"));
            __builder.CloseElement();

            // Money columns follow the header order: MontoSinImpuestos, ImpuestosRetenciones,
            // ImpuestosTraslados, MontoTotal. Each is formatted as two-decimal currency and styled
            // through GridValuePresentation.Css under the "Total" key.
            foreach (var value in new[]
                     {
                         row.MontoSinImpuestos, row.ImpuestosRetenciones,
                         row.ImpuestosTraslados, row.MontoTotal
                     })
            {
                __builder.OpenElement(15, "td");
                __builder.AddAttribute(16, "class", GridValuePresentation.Css("Total", value));
                __builder.OpenElement(17, "span");
                __builder.AddAttribute(18, "class", "grid-cell-value");
                __builder.AddContent(19, value.ToString("C2"));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(20, "td");
            __builder.OpenComponent<IconButton>(21);
            __builder.AddComponentParameter(22, nameof(IconButton.OnClick),
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Selected.InvokeAsync(new(row.EjercicioPago, row.PeriodoPago))));
            __builder.AddAttribute(23, nameof(IconButton.ChildContent), (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(24, "Ver E/P");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        // The header row still renders for an empty list. The message is added below the table,
        // inside the same scroll container.
        if (Rows.Count == 0)
        {
            __builder.AddMarkupContent(25, "<p class=\"grid-empty\">No hay períodos de pago para este mes.</p>");
        }

        __builder.CloseElement();

        __builder.AddMarkupContent(26, "\n");
        __builder.OpenElement(27, "details");
        __builder.AddAttribute(28, "class", "ppd-full-detail");
        __builder.AddMarkupContent(29, "<summary>Todas las columnas fiscales y exportación</summary>");
        __builder.OpenComponent<FiscalDetailGrid<olstVisorSATInresosPPDTipoPeriodoR>>(30);
        __builder.AddComponentParameter(31, nameof(FiscalDetailGrid<olstVisorSATInresosPPDTipoPeriodoR>.Items), Rows);
        __builder.AddComponentParameter(32, nameof(FiscalDetailGrid<olstVisorSATInresosPPDTipoPeriodoR>.Title), Title);
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    [Parameter]
    public EventCallback<PpdPaymentSelection> Selected { get; set; }

    [Parameter]
    public IReadOnlyList<olstVisorSATInresosPPDTipoPeriodoR> Rows { get; set; } = Array.Empty<olstVisorSATInresosPPDTipoPeriodoR>();

    [Parameter]
    public string Title { get; set; } = "Períodos de pago PPD";
}
