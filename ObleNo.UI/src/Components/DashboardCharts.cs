/*
 * Four Blazor components for the fiscal dashboards, each built directly on RenderTreeBuilder.
 * DashboardIncome and DashboardEfos each keep one selector value in a private field. On every
 * render they pass their Rows, together with that value, to DashboardProjection to get KPI and
 * chart items, and hand the same Rows to a FiscalDetailGrid for the detail view. Changing the
 * selector sets the field through an event callback, which rerenders the component and recomputes
 * every projection. DashboardDonut turns metrics into SVG arc segments in OnParametersSet before
 * rendering, and DashboardKpis lays out one IconKpiCard per KPI.
 */
using CalnoTia.Objetos.Dash;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

/// <summary>KPIs, series chart and detail for the income/expense report.</summary>
public class DashboardIncome : ComponentBase
{
    /// <summary>
    /// Only used in the caption text and in the detail grid title; it plays no part in any
    /// projection.
    /// </summary>
    [Parameter] public int Year { get; set; }
    /// <summary>
    /// Defaults to an empty array, so the projections and the grid get an empty list rather than
    /// null when the parent sets nothing.
    /// </summary>
    [Parameter] public IReadOnlyList<oDashRIngresosGastos> Rows { get; set; } = Array.Empty<oDashRIngresosGastos>();
    /// <summary>
    /// Passed only to IncomeKpis, not to the chart, so it affects the KPI row alone.
    /// </summary>
    [Parameter] public int Period { get; set; } = 1;
    /// <summary>
    /// Name of the amount field to show. The select writes it through the binder, and it then
    /// drives the KPIs, the chart items and the panel description at once. The initial value must
    /// match one of DashboardProjection.IncomeFields, or the select shows no matching option.
    /// </summary>
    private string field = "SubTotal";

    /// <summary>
    /// Renders one IconCard holding, in order: the field selector and year caption, the KPI row,
    /// the monthly chart panel, and a collapsible detail grid. The KPIs and the chart are projected
    /// from Rows again on every render, so they always match the current field.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        (__builder).OpenComponent<IconCard>(0);
        (__builder).AddComponentParameter(1, "Title", "Ingresos y gastos");
        (__builder).AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
        {
            (__builder2).OpenElement(3, "div");
            (__builder2).AddAttribute(4, "class", "dashboard-filter-strip");
            (__builder2).OpenElement(5, "label");
            (__builder2).AddAttribute(6, "class", "icon-field");
            (__builder2).AddContent(7, "Importe mostrado");
            (__builder2).OpenElement(8, "select");
            (__builder2).AddAttribute(9, "aria-label", "Importe mostrado");
            (__builder2).AddAttribute(10, "value", BindConverter.FormatValue(field));
            (__builder2).AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, __value => field = __value, field));
            (__builder2).SetUpdatesAttributeName("value");
            // Options come from DashboardProjection.IncomeFields, with each option's value being
            // the raw field name that is stored in field. FieldLabel supplies only the visible
            // text.
            foreach (var f in DashboardProjection.IncomeFields)
            {
                (__builder2).OpenElement(12, "option");
                (__builder2).AddAttribute(13, "value", f);
                (__builder2).AddContent(14, DashboardProjection.FieldLabel(f));
                (__builder2).CloseElement();
            }

            (__builder2).CloseElement();
            (__builder2).CloseElement();
            (__builder2).OpenElement(15, "span");
            (__builder2).AddContent(16, "Ejercicio ");
            (__builder2).AddContent(17, Year);
            (__builder2).AddMarkupContent(18, " · importes en moneda del reporte");
            (__builder2).CloseElement();
            (__builder2).CloseElement();
            (__builder2).AddMarkupContent(19, "\n    ");
            (__builder2).OpenComponent<DashboardKpis>(20);
            (__builder2).AddComponentParameter(21, "Items", DashboardProjection.IncomeKpis(Rows, field, Period));
            (__builder2).CloseComponent();
            (__builder2).AddMarkupContent(22, "\n    ");
            (__builder2).OpenComponent<DashboardChartPanel>(23);
            (__builder2).AddComponentParameter(24, "Title", "Ingresos, gastos y saldo");
            (__builder2).AddComponentParameter(25, "Eyebrow", "Comparativo mensual");
            (__builder2).AddComponentParameter(26, "Description", DashboardProjection.FieldLabel(field) + " · saldo = ingresos − valor absoluto de gastos");
            (__builder2).AddAttribute(27, "ChildContent", (RenderFragment)((__builder3) =>
            {
                (__builder3).OpenComponent<DashboardCartesian>(28);
                (__builder3).AddComponentParameter(29, "Items", DashboardProjection.IncomeChart(Rows, field));
                (__builder3).AddComponentParameter(30, "Money", true);
                (__builder3).AddComponentParameter(31, "Title", "Ingresos, gastos y saldo mensual");
                (__builder3).CloseComponent();
            }));
            (__builder2).CloseComponent();
            (__builder2).AddMarkupContent(32, "\n    ");
            (__builder2).OpenElement(33, "details");
            (__builder2).AddAttribute(34, "class", "dashboard-detail");
            (__builder2).AddMarkupContent(35, "<summary>Datos y exportación</summary>");
            (__builder2).OpenComponent<FiscalDetailGrid<oDashRIngresosGastos>>(36);
            (__builder2).AddComponentParameter(37, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<oDashRIngresosGastos>>(Rows));
            (__builder2).AddComponentParameter(38, "Title", "Dash " + Year + " Ingresos y gastos");
            (__builder2).CloseComponent();
            (__builder2).CloseElement();
        }));
        (__builder).CloseComponent();
    }
}

/// <summary>KPIs, monthly trend and detail for the EFOS report.</summary>
public class DashboardEfos : ComponentBase
{
    /// <summary>
    /// Only used in the caption and in the detail grid title.
    /// </summary>
    [Parameter] public int Year { get; set; }
    /// <summary>
    /// Defaults to an empty array, so EfosKpis, Efos and the grid never receive null from the
    /// default.
    /// </summary>
    [Parameter] public IReadOnlyList<oDashREFOS> Rows { get; set; } = Array.Empty<oDashREFOS>();
    /// <summary>
    /// Chooses between counting EFOS (false, the default) and summing amounts (true). The same flag
    /// controls both the projection and the pie formatting.
    /// </summary>
    private bool money;

    /// <summary>
    /// Only the exact option value "true" switches to amounts. A null value or anything else falls
    /// back to counts, which keeps the select and the flag consistent with the two options rendered
    /// below.
    /// </summary>
    private void ChangeValue(ChangeEventArgs e) => money = e.Value?.ToString() == "true";

    /// <summary>
    /// Renders the KPIs first; they are not affected by the money toggle. Next come the toggle with
    /// the year and a link to the EFOS viewer, then one pie per direction inside a grid, then the
    /// detail grid over the unfiltered Rows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        (__builder).OpenComponent<IconCard>(0);
        (__builder).AddComponentParameter(1, "Title", "EFOS");
        (__builder).AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
        {
            (__builder2).OpenComponent<DashboardKpis>(3);
            (__builder2).AddComponentParameter(4, "Items", DashboardProjection.EfosKpis(Rows));
            (__builder2).CloseComponent();
            (__builder2).AddMarkupContent(5, "\n    ");
            (__builder2).OpenElement(6, "div");
            (__builder2).AddAttribute(7, "class", "dashboard-filter-strip");
            (__builder2).OpenElement(8, "label");
            (__builder2).AddAttribute(9, "class", "icon-field");
            (__builder2).AddContent(10, "Valor mostrado");
            (__builder2).OpenElement(11, "select");
            (__builder2).AddAttribute(12, "aria-label", "Valor EFOS");
            (__builder2).AddAttribute(13, "value", money ? "true" : "false");
            (__builder2).AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeValue));
            (__builder2).OpenElement(15, "option");
            (__builder2).AddAttribute(16, "value", "false");
            (__builder2).AddMarkupContent(17, "Número de EFOS");
            (__builder2).CloseElement();
            (__builder2).OpenElement(18, "option");
            (__builder2).AddAttribute(19, "value", "true");
            (__builder2).AddContent(20, "Monto");
            (__builder2).CloseElement();
            (__builder2).CloseElement();
            (__builder2).CloseElement();
            (__builder2).OpenElement(21, "span");
            (__builder2).AddMarkupContent(22, "Distribución por situación · ");
            (__builder2).AddContent(23, Year);
            (__builder2).CloseElement();
            (__builder2).AddMarkupContent(24, "<a class=\"icon-button\" href=\"visores/efos\">Abrir visor EFOS</a>");
            (__builder2).CloseElement();
            (__builder2).AddMarkupContent(25, "\n    ");
            (__builder2).OpenElement(26, "div");
            (__builder2).AddAttribute(27, "class", "dashboard-chart-grid");
            // Each iteration reuses sequence numbers 28 to 38, so SetKey(direction) below is what
            // keeps the two panels distinct when the renderer diffs them. The same direction
            // string filters the projection and titles the panel; Clientes gets the expense tone
            // and Proveedores the payroll tone.
            foreach (var direction in new[] { "Clientes", "Proveedores" })
            {
                (__builder2).OpenComponent<DashboardChartPanel>(28);
                (__builder2).AddComponentParameter(29, "Title", direction);
                (__builder2).AddComponentParameter(30, "Eyebrow", "Situación de EFOS");
                (__builder2).AddComponentParameter(31, "Tone", direction == "Clientes" ? "expense" : "payroll");
                (__builder2).AddComponentParameter(32, "Description", "Proporción real por situación · radio proporcional al valor");
                (__builder2).AddAttribute(33, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    (__builder3).OpenComponent<DashboardPie>(34);
                    (__builder3).AddComponentParameter(35, "Items", DashboardProjection.Efos(Rows, direction, money));
                    (__builder3).AddComponentParameter(36, "Money", money);
                    (__builder3).AddComponentParameter(37, "Radial", true);
                    (__builder3).AddComponentParameter(38, "Title", "EFOS · " + direction);
                    (__builder3).CloseComponent();
                }));
                (__builder2).SetKey(direction);
                (__builder2).CloseComponent();
            }

            (__builder2).CloseElement();
            (__builder2).AddMarkupContent(39, "\n    ");
            (__builder2).OpenElement(40, "details");
            (__builder2).AddAttribute(41, "class", "dashboard-detail");
            (__builder2).AddMarkupContent(42, "<summary>Datos y exportación</summary>");
            (__builder2).OpenComponent<FiscalDetailGrid<oDashREFOS>>(43);
            (__builder2).AddComponentParameter(44, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<oDashREFOS>>(Rows));
            (__builder2).AddComponentParameter(45, "Title", "Dash " + Year + " EFOS");
            (__builder2).CloseComponent();
            (__builder2).CloseElement();
        }));
        (__builder).CloseComponent();
    }
}

/// <summary>
///     Proportional donut drawn with SVG, with a legend of labels and values. When any value is negative the
///     items are shown as bars instead.
/// </summary>
public class DashboardDonut : ComponentBase
{
    /// <summary>
    /// Segments are derived from these values in OnParametersSet. Negative values switch the whole
    /// component to a bar view at render time.
    /// </summary>
    [Parameter] public IReadOnlyList<DashboardMetric> Items { get; set; } = Array.Empty<DashboardMetric>();
    [Parameter] public bool Money { get; set; }
    [Parameter] public string Title { get; set; } = "Distribución";
    /// <summary>
    /// Sum of the positive values only, computed in OnParametersSet. It is the denominator for
    /// every segment share and the figure shown in the centre when Money is false.
    /// </summary>
    private decimal total;
    /// <summary>
    /// Cached on parameter set so that both render loops, the arcs and the legend, use the same
    /// shares and indexes.
    /// </summary>
    private IReadOnlyList<Segment> segments = Array.Empty<Segment>();

    /// <summary>
    /// SVG attributes need a dot decimal separator whatever the current UI culture, so dash values
    /// are formatted with the invariant culture. The tooltip and legend text further down still use
    /// the current culture.
    /// </summary>
    private static string F(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs before each render that follows new parameters, so the segments always match the
    /// current Items. Items with zero or negative values get no segment, but each segment keeps its
    /// original list index. That index feeds both the colour tone and the render key.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A total of zero only happens when no item is positive. In that case the loop below skips
        // every item, so the division is never reached with a zero total.
        total = Items.Where(x => x.Value > 0).Sum(x => x.Value);
        var offset = 0m;
        var result = new List<Segment>();
        for (var i = 0; i < Items.Count; i++)
        {
            // Skipping non-positive items keeps every share at or above zero and keeps the offsets
            // rising. An empty segment list still renders the track circle, the caption and an
            // empty legend.
            if (Items[i].Value <= 0)
                continue;
            // A share is a percentage of the positive total. For example, values 30, 0 and 10 give
            // a total of 40. Index 0 gets share 75 at offset 0, index 1 is skipped, and index 2
            // gets share 25 at offset 75.
            var share = Items[i].Value / total * 100;
            result.Add(new Segment(i, Items[i], share, offset));
            offset += share;
        }

        // The list is assigned only once it is complete, so the render never sees a partial list.
        segments = result;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A single negative value hands all Items, negatives included, to DashboardBars, because
        // arcs cannot show negative parts. The early return skips the whole donut markup, although
        // the segments were still computed from the positive values.
        if (Items.Any(x => x.Value < 0))
        {
            (__builder).OpenComponent<DashboardBars>(0);
            (__builder).AddComponentParameter(1, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<ObleNo.Application.Cfdi.DashboardMetric>>(Items));
            (__builder).AddComponentParameter(2, "Money", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Money));
            (__builder).CloseComponent();
            return;
        }

        (__builder).OpenElement(3, "div");
        (__builder).AddAttribute(4, "class", "dashboard-donut");
        (__builder).OpenElement(5, "svg");
        (__builder).AddAttribute(6, "viewBox", "0 0 200 200");
        (__builder).AddAttribute(7, "role", "img");
        (__builder).AddAttribute(8, "aria-label", Title);
        (__builder).AddMarkupContent(9, "<circle cx=\"100\" cy=\"100\" r=\"72\" class=\"donut-track\"></circle>");
        // pathLength 100 makes dash units equal to percent of the circle. A segment with share 25
        // at offset 75 draws "25 75" shifted by -75, so it starts three quarters of the way round.
        // The rotate of -90 moves the start to the top. The title child gives each arc a tooltip
        // with its value and its share.
        foreach (var segment in segments)
        {
            (__builder).OpenElement(10, "circle");
            (__builder).AddAttribute(11, "cx", "100");
            (__builder).AddAttribute(12, "cy", "100");
            (__builder).AddAttribute(13, "r", "72");
            (__builder).AddAttribute(14, "pathLength", "100");
            (__builder).AddAttribute(15, "class", "donut-segment");
            (__builder).AddAttribute(16, "data-tone", DashboardPalette.Tone(segment.Item.Label, segment.Index));
            (__builder).AddAttribute(17, "stroke-dasharray", F(segment.Share) + " " + F(100 - segment.Share));
            (__builder).AddAttribute(18, "stroke-dashoffset", F(-segment.Offset));
            (__builder).AddAttribute(19, "transform", "rotate(-90 100 100)");
            (__builder).SetKey(segment.Index);
            (__builder).OpenElement(20, "title");
            (__builder).AddContent(21, DashboardPalette.Label(segment.Item.Label));
            (__builder).AddContent(22, ": ");
            (__builder).AddContent(23, segment.Item.Value.ToString(Money ? "C2" : "N0"));
            (__builder).AddContent(24, " (");
            (__builder).AddContent(25, (segment.Share / 100).ToString("P1"));
            (__builder).AddContent(26, ")");
            (__builder).CloseElement();
            (__builder).CloseElement();
        }

        (__builder).OpenElement(27, "text");
        (__builder).AddAttribute(28, "x", "100");
        (__builder).AddAttribute(29, "y", "95");
        (__builder).AddAttribute(30, "text-anchor", "middle");
        (__builder).AddAttribute(31, "class", "donut-caption");
        (__builder).AddContent(32, Money ? "Distribución" : "Total");
        (__builder).CloseElement();
        (__builder).AddMarkupContent(33, "\n        ");
        (__builder).OpenElement(34, "text");
        (__builder).AddAttribute(35, "x", "100");
        (__builder).AddAttribute(36, "y", "120");
        (__builder).AddAttribute(37, "text-anchor", "middle");
        (__builder).AddAttribute(38, "class", "donut-total");
        (__builder).AddContent(39, Money ? "por monto" : total.ToString("N0"));
        (__builder).CloseElement();
        (__builder).CloseElement();
        (__builder).AddMarkupContent(40, "\n    ");
        (__builder).OpenElement(41, "ul");
        (__builder).AddAttribute(42, "class", "chart-legend");
        // The legend repeats the segments in the same order and with the same tones as the arcs,
        // keyed by original index. It therefore lists only positive items.
        foreach (var segment in segments)
        {
            (__builder).OpenElement(43, "li");
            (__builder).SetKey(segment.Index);
            (__builder).OpenElement(44, "span");
            (__builder).AddAttribute(45, "class", "chart-swatch");
            (__builder).AddAttribute(46, "data-tone", DashboardPalette.Tone(segment.Item.Label, segment.Index));
            (__builder).CloseElement();
            (__builder).OpenElement(47, "span");
            (__builder).AddContent(48, DashboardPalette.Label(segment.Item.Label));
            (__builder).CloseElement();
            (__builder).OpenElement(49, "strong");
            (__builder).AddContent(50, segment.Item.Value.ToString(Money ? "C2" : "N0"));
            (__builder).CloseElement();
            (__builder).CloseElement();
        }

        (__builder).CloseElement();
        // Shown under the legend when no item has a positive value, which is also when the legend
        // and the arcs are empty.
        if (total == 0)
        {
            (__builder).AddMarkupContent(51, "<p class=\"chart-empty\">Sin valores para esta selección.</p>");
        }

        (__builder).CloseElement();
    }

    /// <summary>
    /// Index is the position in Items, not in the segment list. Share and Offset are percentages
    /// from 0 to 100 of the positive total.
    /// </summary>
    private sealed record Segment(int Index, DashboardMetric Item, decimal Share, decimal Offset);
}

/// <summary>Accessible KPI grid for consolidated dashboards.</summary>
public class DashboardKpis : ComponentBase
{
    /// <summary>
    /// Rendered inside the same grid div after all the KPI cards, so extra cards or markup from the
    /// parent line up with them.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public IReadOnlyList<DashboardKpi> Items { get; set; } = Array.Empty<DashboardKpi>();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        (__builder).OpenElement(0, "div");
        (__builder).AddAttribute(1, "class", "dashboard-kpis");
        // Each card is keyed by its Label, so labels have to be unique within Items. Blazor
        // rejects sibling components that share the same key.
        foreach (var item in Items)
        {
            (__builder).OpenComponent<IconKpiCard>(2);
            (__builder).AddComponentParameter(3, "Metric", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObleNo.Application.Cfdi.DashboardKpi>(item));
            (__builder).SetKey(item.Label);
            (__builder).CloseComponent();
        }

        (__builder).AddContent(4, ChildContent);
        (__builder).CloseElement();
    }
}
