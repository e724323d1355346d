/*
 * Draws up to twelve monthly values per series as SVG polylines with dot markers over five
 * horizontal gridlines, then adds a legend. Before each render, OnParametersSet stores the largest
 * value across all series in maximum. Y uses that value to scale each point into the plot band, so
 * gridlines, lines and dots share one vertical scale. Points and the dot loop both place month i
 * at x = 110 + 74·i, and F writes each coordinate with invariant formatting.
 */
using System.Linq;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public class DashboardLines : ComponentBase
{
    /// <summary>
    /// Money switches tick labels and tooltips between currency with two decimals (C2) and whole
    /// numbers (N0), both formatted with the current culture.
    /// </summary>
    [Parameter]public IReadOnlyList<DashboardSeries> Items { get; set; }=[];[Parameter]public string Title { get; set; }="Comparativo mensual";[Parameter]public bool Money { get; set; }
    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match elements across renders,
    /// and loops reuse the same numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "monthly-chart-scroll");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "role", "region");
        __builder.AddAttribute(4, "aria-label", Title);
        __builder.OpenElement(5, "svg");
        __builder.AddAttribute(6, "class", "monthly-chart");
        __builder.AddAttribute(7, "viewBox", "0 0 960 340");
        __builder.AddAttribute(8, "role", "img");
        __builder.AddAttribute(9, "aria-label", Title);
        // Five ticks sit at 0, ¼, ½, ¾ and all of maximum, so a maximum of 800 gives labels 0,
        // 200, 400, 600 and 800. Each label is shifted 4 units below its gridline's y.
        foreach(int i in Enumerable.Range(0,5)){decimal value=maximum*i/4m;
__builder.OpenElement(10, "g");__builder.OpenElement(11, "line");__builder.AddAttribute(12, "x1", "100");__builder.AddAttribute(13, "x2", "940");__builder.AddAttribute(14, "y1", F(Y(value)));__builder.AddAttribute(15, "y2", F(Y(value)));__builder.AddAttribute(16, "class", "chart-gridline");__builder.CloseElement();
__builder.OpenElement(17, "text");__builder.AddAttribute(18, "x", "90");__builder.AddAttribute(19, "y", F(Y(value)+4m));__builder.AddAttribute(20, "text-anchor", "end");__builder.AddAttribute(21, "class", "chart-axis");__builder.AddContent(22, value.ToString(Money?"C2":"N0"));__builder.CloseElement();__builder.CloseElement();}
        foreach (DashboardSeries series in Items)
        {
__builder.OpenElement(23, "polyline");
            __builder.AddAttribute(24, "points", Points(series));
            __builder.AddAttribute(25, "class", "dashboard-line");
            __builder.AddAttribute(26, "data-tone", Tone(series));
__builder.CloseElement();

            // The count is capped at twelve so months[i] stays in range and the dots match the
            // twelve points that Points emits.
            for (int i = 0; i < Math.Min(12, series.Values.Count); i++)
            {
__builder.OpenElement(27, "circle");
                __builder.AddAttribute(28, "cx", 110 + i * 74);
                __builder.AddAttribute(29, "cy", F(Y(series.Values[i])));
                __builder.AddAttribute(30, "r", "4");
                __builder.AddAttribute(31, "class", "dashboard-point");
                __builder.AddAttribute(32, "data-tone", Tone(series));
__builder.OpenElement(33, "title");
                __builder.AddContent(34, months[i]);
                __builder.AddMarkupContent(35, " · ");
                __builder.AddContent(36, DashboardPalette.Label(series.Label));
                __builder.AddContent(37, ": ");
                __builder.AddContent(38, series.Values[i].ToString(Money ? "C2" : "N0"));
__builder.CloseElement();
__builder.CloseElement();
            }
        }
        for (int i = 0; i < 12; i++)
        {
            __builder.OpenElement(39, "g");
            __builder.OpenElement(40, "text");
            __builder.AddAttribute(41, "x", 110 + i * 74);
            __builder.AddAttribute(42, "y", "325");
            __builder.AddAttribute(43, "text-anchor", "middle");
            __builder.AddAttribute(44, "class", "chart-axis");
            __builder.AddContent(45, months[i]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
__builder.CloseElement();
        __builder.CloseElement();

        // The scroll container and empty grid still render, and this note is only added when there
        // are no series.
        if (Items.Count == 0)
        {
__builder.AddMarkupContent(46, "<p class=\"chart-empty\">Sin datos para esta selección.</p>");
        }
__builder.OpenElement(47, "ul");
        __builder.AddAttribute(48, "class", "chart-legend chart-legend-inline");
        foreach (DashboardSeries series in Items)
        {
__builder.OpenElement(49, "li");
__builder.OpenElement(50, "span");
            __builder.AddAttribute(51, "class", "chart-swatch");
            __builder.AddAttribute(52, "data-tone", Tone(series));
__builder.CloseElement();
            __builder.AddContent(53, DashboardPalette.Label(series.Label));
__builder.CloseElement();
        }
__builder.CloseElement();
    }

    /// <summary>
    /// The palette receives the series' position in Items as well as its label. IndexOf finds that
    /// position by equality, so equal series share the first matching entry's position.
    /// </summary>
    string Tone(DashboardSeries series)=>DashboardPalette.Tone(series.Label,Items.ToList().IndexOf(series));

    private static readonly string[] months = ["Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic"];
    decimal maximum;
    /// <summary>
    /// The maximum is floored at 1 so Y never divides by zero when Items is empty or no value is
    /// positive. DefaultIfEmpty keeps Max from throwing when there are no values.
    /// </summary>
    protected override void OnParametersSet(){maximum=Math.Max(1m,Items.SelectMany(x=>x.Values).DefaultIfEmpty(0m).Max());}
    /// <summary>
    /// Y maps 0 to y 295 and maximum to y 25, a 270-unit band inside the 340-high viewBox, so with
    /// maximum 1000 a value of 250 lands at 295 − 67.5 = 227.5. Invariant culture keeps the decimal
    /// point a period inside SVG attributes, whatever the UI culture.
    /// </summary>
    decimal Y(decimal value)=>295m-value/maximum*270m;static string F(decimal value)=>value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds the SVG points list as space-separated "x,y" pairs such as "110,295 184,160", using
    /// only the first twelve values.
    /// </summary>
    string Points(DashboardSeries series)=>string.Join(" ",series.Values.Take(12).Select((value,i)=>$"{110+i*74},{F(Y(value))}"));
}
