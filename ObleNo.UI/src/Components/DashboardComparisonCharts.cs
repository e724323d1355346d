/*
 * Renders two chart panels, one for financial and one for fiscal comparison metrics, each holding
 * a DashboardCartesian column chart drawn as money. Only metrics whose Format is "C2" are charted.
 * For each list a label array and a two-series array are built from that same filtered subset, so
 * every label lines up with one base and one compared value. All derived arrays are rebuilt from
 * the parameters on every render.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace ObleNo.UI.Components;
public class DashboardComparisonCharts : ComponentBase {
    [Parameter] public IReadOnlyList<DashboardComparisonMetric> Financial { get; set; } = Array.Empty<DashboardComparisonMetric>();
    [Parameter] public IReadOnlyList<DashboardComparisonMetric> Fiscal { get; set; } = Array.Empty<DashboardComparisonMetric>();
    [Parameter] public string BaseLabel { get; set; } = "Base";
    [Parameter] public string ComparedLabel { get; set; } = "Comparado";
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "comparison-chart-grid");
        __builder.AddAttribute(2, "b-qj3nq68a51");
        __builder.OpenComponent<DashboardChartPanel>(3);
        __builder.AddComponentParameter(4, "Title", "Actividad financiera");
        __builder.AddComponentParameter(5, "Eyebrow", "Base frente a comparado");
        __builder.AddComponentParameter(6, "Description", "Ingresos, gastos y resultado del período seleccionado.");
        // The fragment reads FinancialSeries and FinancialLabels when it runs, so a parameter
        // change re-derives the chart data on the next render.
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<DashboardCartesian>(8);
            __builder2.AddComponentParameter(9, "Items", FinancialSeries);
            __builder2.AddComponentParameter(10, "Labels", FinancialLabels);
            __builder2.AddComponentParameter(11, "Money", true);
            __builder2.AddComponentParameter(12, "Title", "Comparativo financiero");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\n    ");
        __builder.OpenComponent<DashboardChartPanel>(14);
        __builder.AddComponentParameter(15, "Title", "Indicadores fiscales");
        __builder.AddComponentParameter(16, "Eyebrow", "Base frente a comparado");
        __builder.AddComponentParameter(17, "Description", "Importes fiscales para detectar cambios relevantes entre ambos períodos.");
        __builder.AddAttribute(18, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<DashboardCartesian>(19);
            __builder2.AddComponentParameter(20, "Items", FiscalSeries);
            __builder2.AddComponentParameter(21, "Labels", FiscalLabels);
            __builder2.AddComponentParameter(22, "Money", true);
            __builder2.AddComponentParameter(23, "Title", "Comparativo fiscal");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// Uses the same "C2" filter and order as FinancialSeries so label i matches value i of each
    /// series; e.g. Ingresos (C2), Gastos (C2) and a percentage metric give labels [Ingresos,
    /// Gastos], two values per series, and the percentage metric never reaches the chart.
    /// </summary>
    private IReadOnlyList<string> FinancialLabels => Financial.Where(x => x.Format == "C2").Select(x => x.Label).ToArray();
    private IReadOnlyList<string> FiscalLabels => Fiscal.Where(x => x.Format == "C2").Select(x => x.Label).ToArray();
    private IReadOnlyList<DashboardSeries> FinancialSeries => Series(Financial.Where(x => x.Format == "C2").ToArray());
    private IReadOnlyList<DashboardSeries> FiscalSeries => Series(Fiscal.Where(x => x.Format == "C2").ToArray());
    /// <summary>
    /// Returns exactly two column series over the given metrics: BaseLabel with each BaseValue
    /// styled "primary", then ComparedLabel with each ComparedValue styled "income"; an empty list
    /// yields two series with no values.
    /// </summary>
    private IReadOnlyList<DashboardSeries> Series(IReadOnlyList<DashboardComparisonMetric> metrics) => new[] {
        new DashboardSeries(BaseLabel, metrics.Select(x => x.BaseValue).ToArray(), "column", "primary", false),
        new DashboardSeries(ComparedLabel, metrics.Select(x => x.ComparedValue).ToArray(), "column", "income", false) };
}
