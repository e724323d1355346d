/*
 * Draws a twelve-month grouped bar chart of income and expense amounts that may be negative, with
 * a zero baseline, month labels and a fixed two-entry legend. OnParametersSet derives lower and
 * upper from all item values so that the range always spans zero. Y maps that range onto the plot,
 * so gridlines, the baseline and each bar share one scale. Bars are found by label text of the
 * form "MM · Ingresos" or "MM · Gastos", and a month with no matching item draws a zero-height
 * bar.
 */
using System.Linq;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public class DashboardMonthly : ComponentBase
{
    [Parameter] public IReadOnlyList<DashboardMetric> Items { get; set; } = [];
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "monthly-chart-scroll");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "role", "region");
        __builder.AddAttribute(4, "aria-label", "Comparativo mensual de ingresos y gastos");

        __builder.OpenElement(5, "svg");
        __builder.AddAttribute(6, "class", "monthly-chart");
        __builder.AddAttribute(7, "viewBox", "0 0 960 340");
        __builder.AddAttribute(8, "role", "img");
        __builder.AddAttribute(9, "aria-label", "Ingresos y gastos por mes; valores positivos y negativos");
        foreach (int i in Enumerable.Range(0, 5))
        {
            // Ticks run from upper down to lower in quarter steps, so upper 1000 and lower −500
            // give labels 1000, 625, 250, −125 and −500.
            decimal value = upper - ((upper - lower) * i / 4m);

            __builder.OpenElement(10, "g");

            __builder.OpenElement(11, "line");
            __builder.AddAttribute(12, "x1", "100");
            __builder.AddAttribute(13, "x2", "940");
            __builder.AddAttribute(14, "y1", F(Y(value)));
            __builder.AddAttribute(15, "y2", F(Y(value)));
            __builder.AddAttribute(16, "class", "chart-gridline");
            __builder.CloseElement();

            __builder.OpenElement(17, "text");
            __builder.AddAttribute(18, "x", "90");
            __builder.AddAttribute(19, "y", F(Y(value) + 4m));
            __builder.AddAttribute(20, "text-anchor", "end");
            __builder.AddAttribute(21, "class", "chart-axis");
            __builder.AddContent(22, value.ToString("C2"));
            __builder.CloseElement();

            __builder.CloseElement();
        }

        // The baseline marks value zero, which always lies inside the band because lower ≤ 0 ≤
        // upper.
        __builder.OpenElement(23, "line");
        __builder.AddAttribute(24, "x1", "100");
        __builder.AddAttribute(25, "x2", "940");
        __builder.AddAttribute(26, "y1", F(Y(0m)));
        __builder.AddAttribute(27, "y2", F(Y(0m)));
        __builder.AddAttribute(28, "class", "chart-baseline");
        __builder.CloseElement();

        for (int month = 1; month <= 12; month++)
        {
            foreach (string direction in new[] { "Ingresos", "Gastos" })
            {
                // The lookup key is the zero-padded month plus the direction, so month 3 gives "03
                // · Gastos". The first match wins, and a missing item counts as zero.
                decimal value = Items.FirstOrDefault(x => x.Label == $"{month:00} · {direction}")?.Value ?? 0m;
                // Each month gets a 69-unit slot, with income at its left edge and expenses 24
                // units to the right, so January's bars start at 110 and 134, each 21 wide.
                int x = 110 + ((month - 1) * 69) + (direction == "Ingresos" ? 0 : 24);

                __builder.OpenElement(29, "rect");
                __builder.AddAttribute(30, "x", x);
                // The rect's top is the higher of the value and zero, and its height is the
                // distance to the baseline. Positive bars therefore grow up from zero and negative
                // ones hang below it. With upper 1000 and lower −500, Y(0) is 205 and a value of
                // −500 gives top 205 and height 90.
                __builder.AddAttribute(31, "y", F(Y(Math.Max(0m, value))));
                __builder.AddAttribute(32, "width", "21");
                __builder.AddAttribute(33, "height", F(Math.Abs(Y(value) - Y(0m))));
                __builder.AddAttribute(34, "rx", "3");
                __builder.AddAttribute(35, "class", "monthly-bar");
                __builder.AddAttribute(36, "data-tone", DashboardPalette.Tone(direction, 0));

                __builder.OpenElement(37, "title");
                __builder.AddContent(38, months[month - 1]);
                __builder.AddMarkupContent(39, " · ");
                __builder.AddContent(40, direction);
                __builder.AddContent(41, ": ");
                __builder.AddContent(42, value.ToString("C2"));
                __builder.CloseElement();

                __builder.CloseElement();
            }

            __builder.OpenElement(43, "g");

            __builder.OpenElement(44, "text");
            // x 132 falls about midway between the slot's two bars, which span 110–131 and
            // 134–155.
            __builder.AddAttribute(45, "x", 132 + ((month - 1) * 69));
            __builder.AddAttribute(46, "y", "325");
            __builder.AddAttribute(47, "text-anchor", "middle");
            __builder.AddAttribute(48, "class", "chart-axis");
            __builder.AddContent(49, months[month - 1]);
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(50, "\n");

        // The legend is static markup whose tones are written literally rather than taken from
        // DashboardPalette.
        __builder.AddMarkupContent(51, "<ul class=\"chart-legend chart-legend-inline\"><li><span class=\"chart-swatch\" data-tone=\"income\"></span>Ingresos</li><li><span class=\"chart-swatch\" data-tone=\"cost\"></span>Gastos</li></ul>");
    }

    private static readonly string[] months=["Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic"];
    decimal lower,upper;
    /// <summary>
    /// Items whose labels match no month still widen the scale. When there are no values or every
    /// value is zero, lower and upper would both be 0, so upper becomes 1 to keep Y from dividing
    /// by zero.
    /// </summary>
    protected override void OnParametersSet(){lower=Math.Min(0m,Items.Select(x=>x.Value).DefaultIfEmpty(0m).Min());upper=Math.Max(0m,Items.Select(x=>x.Value).DefaultIfEmpty(0m).Max());if(upper==lower)upper=1;}
    /// <summary>
    /// Y maps upper to y 25 and lower to y 295, so upper 1000 and lower −500 put zero at 25 +
    /// 1000/1500 × 270 = 205. F writes invariant decimals for SVG attributes.
    /// </summary>
    decimal Y(decimal value)=>25m+(upper-value)/(upper-lower)*270m;static string F(decimal value)=>value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
