/*
 * Renders one card per comparison metric showing its label, signed change, base and compared
 * values and a percentage line. Every amount is formatted with the metric's own Format string in
 * the current culture. Each card carries data-tone from the metric and data-trend from Trend, so
 * styles can mark improvements and declines.
 */
using System.Globalization;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace ObleNo.UI.Components;
public class DashboardComparisonKpis : ComponentBase {
    [Parameter] public IReadOnlyList<DashboardComparisonMetric> Items { get; set; } = Array.Empty<DashboardComparisonMetric>();
    [Parameter] public string BaseLabel { get; set; } = "Base";
    [Parameter] public string ComparedLabel { get; set; } = "Comparado";
    private static string Format(decimal value, string format) => value.ToString(format, CultureInfo.CurrentCulture);
    /// <summary>
    /// Adds "+" for zero and positive changes, so a zero delta shows with a plus sign; negatives
    /// take their sign from the format and culture.
    /// </summary>
    private static string Delta(DashboardComparisonMetric metric)
        => (metric.Delta >= 0 ? "+" : "") + metric.Delta.ToString(metric.Format, CultureInfo.CurrentCulture);
    /// <summary>
    /// The custom format has positive, negative and zero sections and scales by 100, so 0.125 shows
    /// as +12.5% and -0.03 as -3.0%, with the culture's decimal separator. When Percentage is null,
    /// a zero delta reads as no change and any other delta as having no comparable base.
    /// </summary>
    private static string Percentage(DashboardComparisonMetric metric) => metric.Percentage is { } value
        ? $"Variación {value:+0.0%;-0.0%;0.0%}"
        : metric.Delta == 0 ? "Sin variación" : "Sin base comparable";
    /// <summary>
    /// Whether a change is good depends on HigherIsBetter: with it true, +500 is positive and -500
    /// a warning; with it false, as for a cost, -500 is positive and +500 a warning. A zero delta
    /// is neutral either way.
    /// </summary>
    private static string Trend(DashboardComparisonMetric metric)
        => metric.Delta == 0 ? "neutral" : (metric.HigherIsBetter ? metric.Delta > 0 : metric.Delta < 0) ? "positive" : "warning";
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "comparison-kpis");
        __builder.AddAttribute(2, "aria-label", "Indicadores comparados");
        __builder.AddAttribute(3, "b-zipd1tooxm");
        foreach (var metric in Items) {
            __builder.OpenElement(4, "article");
            __builder.AddAttribute(5, "class", "comparison-kpi");
            __builder.AddAttribute(6, "data-tone", metric.Tone);
            __builder.AddAttribute(7, "data-trend", Trend(metric));
            __builder.AddAttribute(8, "b-zipd1tooxm");
            __builder.OpenElement(9, "header");
            __builder.AddAttribute(10, "b-zipd1tooxm");
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "b-zipd1tooxm");
            __builder.AddContent(13, metric.Label);
            __builder.CloseElement();
            __builder.OpenElement(14, "strong");
            __builder.AddAttribute(15, "b-zipd1tooxm");
            // The headline figure is the signed difference, while the base and compared amounts
            // appear below it.
            __builder.AddContent(16, Delta(metric));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n        ");
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "comparison-values");
            __builder.AddAttribute(20, "b-zipd1tooxm");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "b-zipd1tooxm");
            __builder.OpenElement(23, "small");
            __builder.AddAttribute(24, "b-zipd1tooxm");
            __builder.AddContent(25, BaseLabel);
            __builder.CloseElement();
            __builder.OpenElement(26, "b");
            __builder.AddAttribute(27, "b-zipd1tooxm");
            __builder.AddContent(28, Format(metric.BaseValue, metric.Format));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n            ");
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "b-zipd1tooxm");
            __builder.OpenElement(32, "small");
            __builder.AddAttribute(33, "b-zipd1tooxm");
            __builder.AddContent(34, ComparedLabel);
            __builder.CloseElement();
            __builder.OpenElement(35, "b");
            __builder.AddAttribute(36, "b-zipd1tooxm");
            __builder.AddContent(37, Format(metric.ComparedValue, metric.Format));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n        ");
            __builder.OpenElement(39, "footer");
            __builder.AddAttribute(40, "b-zipd1tooxm");
            __builder.AddContent(41, Percentage(metric));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
