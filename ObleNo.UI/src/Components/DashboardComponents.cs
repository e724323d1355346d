/*
 * Renders dashboard visuals as Blazor components built directly on RenderTreeBuilder: bar rows
 * scaled to the largest absolute value, a monthly SVG chart of columns and smoothed lines with a
 * toggleable legend and a hover or focus inspector, a titled panel around child content, and a
 * month-by-type table of counts that reports the clicked cell. DashboardBars and
 * DashboardCartesian recompute their scale in OnParametersSet before rendering, and
 * DashboardCartesian rescales again whenever a legend button hides or shows a series. Colours are
 * emitted as data-tone attributes from DashboardPalette or a series' own tone. Display numbers use
 * the current culture, while SVG geometry is written with the invariant culture.
 */
using System.Globalization;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// Draws one labelled horizontal bar per metric, each bar's length relative to the metric with the
/// largest absolute value, so negative values draw as long as their magnitude.
/// </summary>
public class DashboardBars : ComponentBase
{
    [Parameter] public IReadOnlyList<DashboardMetric> Items { get; set; } = [];
    [Parameter] public bool Money { get; set; }
    /// <summary>
    /// Largest absolute value among Items, refreshed on each parameter set; zero when there are no
    /// items or all values are zero.
    /// </summary>
    private decimal maximum;
    /// <summary>
    /// DefaultIfEmpty supplies a single 0 so Max does not throw on an empty list.
    /// </summary>
    protected override void OnParametersSet() => maximum = Items.Select(x => Math.Abs(x.Value)).DefaultIfEmpty().Max();
    /// <summary>
    /// Percentage of the 100-unit viewBox width, e.g. maximum 200 and value -50 give 25. A zero
    /// maximum yields 0 instead of dividing by zero. Invariant culture keeps the decimal separator
    /// a dot, as SVG requires.
    /// </summary>
    private string Width(decimal value) => (maximum == 0 ? 0 : Math.Abs(value) / maximum * 100).ToString(CultureInfo.InvariantCulture);
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dashboard-bars");
        // Pairs each item with its position so the palette can fall back to an index-based tone.
        foreach ((DashboardMetric item, int index) in Items.Select((item, index) => (item, index)))
        {
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "dashboard-bar-row");
            __builder.OpenElement(4, "span");
            __builder.AddContent(5, item.Label);
            __builder.CloseElement();
            __builder.OpenElement(6, "svg");
            __builder.AddAttribute(7, "viewBox", "0 0 100 8");
            __builder.AddAttribute(8, "preserveAspectRatio", "none");
            __builder.AddAttribute(9, "aria-hidden", "true");
            // Full-width track drawn first so the value rect sits on top of it.
            __builder.AddMarkupContent(10, "<rect width=\"100\" height=\"8\" class=\"dashboard-bar-track\"></rect>");
            __builder.OpenElement(11, "rect");
            __builder.AddAttribute(12, "width", Width(item.Value));
            __builder.AddAttribute(13, "height", "8");
            __builder.AddAttribute(14, "class", "dashboard-bar-value");
            __builder.AddAttribute(15, "data-tone", DashboardPalette.Tone(item.Label, index));
            __builder.OpenElement(16, "title");
            __builder.AddContent(17, item.Label);
            __builder.AddContent(18, ": ");
            // "C2" shows currency with two decimals and "N0" a whole number, both in the current
            // culture.
            __builder.AddContent(19, item.Value.ToString(Money ? "C2" : "N0"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(20, "strong");
            __builder.AddContent(21, item.Value.ToString(Money ? "C2" : "N0"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The empty notice is placed inside the same container, after the (empty) loop.
        if (Items.Count == 0)
        {
            __builder.AddMarkupContent(22, "<p class=\"grid-empty\">Sin datos para esta selección.</p>");
        }
        __builder.CloseElement();
    }
}

/// <summary>
/// Monthly chart in a 960 by 340 viewBox: legend buttons toggle series, visible series are drawn as
/// columns or smoothed lines, and hovering or focusing a period fills the inspector below the
/// chart.
/// </summary>
public class DashboardCartesian : ComponentBase
{
    [Parameter] public IReadOnlyList<DashboardSeries> Items { get; set; } = [];
    [Parameter] public IReadOnlyList<string> Labels { get; set; } = Months;
    [Parameter] public bool Money { get; set; }
    [Parameter] public string Title { get; set; } = "Comparativo mensual";
    /// <summary>
    /// Labels of series the user has switched off in the legend.
    /// </summary>
    private readonly HashSet<string> hidden = [];
    /// <summary>
    /// Index into Labels of the hovered or focused period; -1 means none.
    /// </summary>
    private int active = -1;
    /// <summary>
    /// Bottom and top of the value range of visible series; Scale keeps zero inside it and upper
    /// strictly above lower.
    /// </summary>
    private decimal lower;
    private decimal upper;
    private static readonly string[] Months = ["Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic"];

    /// <summary>
    /// Builds a new array on each access, so repeated calls inside one render each re-filter Items.
    /// </summary>
    private IReadOnlyList<DashboardSeries> Visible => Items.Where(x => !hidden.Contains(x.Label)).ToArray();
    /// <summary>
    /// Width of one period slot in the 830-unit plot area; with 12 labels that is 69.1666… Math.Max
    /// keeps it finite when Labels is empty.
    /// </summary>
    private decimal Step => 830M / Math.Max(1, Labels.Count);
    /// <summary>
    /// Centre of slot index, starting at x 105; with 12 labels, index 0 is at about 139.58.
    /// </summary>
    private decimal X(int index) => 105M + Step * (index + .5M);
    /// <summary>
    /// Maps lower to y 295 and upper to y 25, 270 units apart, so larger values sit higher. Scale
    /// guarantees upper &gt; lower, so the division never hits zero.
    /// </summary>
    private decimal Y(decimal value) => 295M - (value - lower) / (upper - lower) * 270M;
    /// <summary>
    /// Position comes from Items, not Visible, so a series keeps its fallback colour when others
    /// are hidden.
    /// </summary>
    private string Tone(DashboardSeries series) => series.Tone ?? DashboardPalette.Tone(series.Label, Items.ToList().IndexOf(series));
    private static string F(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    private string Format(decimal value) => value.ToString(Money ? "C2" : "N0");
    /// <summary>
    /// Compact axis label, e.g. 2500 becomes "2.5 mil" and 3000000 "3 M", with the decimal
    /// separator of the current culture.
    /// </summary>
    private static string Short(decimal value) => Math.Abs(value) >= 1_000_000 ? $"{value / 1_000_000:0.#} M" : Math.Abs(value) >= 1_000 ? $"{value / 1_000:0.#} mil" : value.ToString("0.#");
    /// <summary>
    /// ElementAtOrDefault gives 0 for a series with fewer values than labels.
    /// </summary>
    private string Describe(int i) => Labels[i] + " · " + string.Join(" · ", Visible.Select(s => s.Label + ": " + Format(s.Values.ElementAtOrDefault(i))));

    protected override void OnParametersSet()
    {
        // Forgets hidden labels that no longer match any passed series, so a series that reappears
        // later starts out visible.
        hidden.IntersectWith(Items.Select(x => x.Label));
        Scale();
    }

    private void Toggle(string label)
    {
        // Add returns false when the label is already hidden, in which case it is removed instead,
        // flipping its state.
        if (!hidden.Add(label)) hidden.Remove(label);
        // Rescales so the axis fits only the series still shown.
        Scale();
    }

    private void Scale()
    {
        // Appending 0 keeps the baseline inside the range and keeps the array non-empty, so Min
        // and Max do not throw when every series is hidden.
        decimal[] visible = Visible.SelectMany(x => x.Values).Append(0).ToArray();
        lower = visible.Min();
        upper = visible.Max();
        // A flat range, such as all zeros, is widened to lower..lower+1 so Y never divides by
        // zero.
        if (lower == upper) upper = lower + 1;
    }

    private string Path(DashboardSeries series)
    {
        // Only points that have both a label and a value are drawn.
        var count = Math.Min(Labels.Count, series.Values.Count);
        if (count == 0) return "";
        // Moves to the first point, then joins each later point with a cubic Bézier whose two
        // control points share the x midway between the points, at the previous and current
        // heights. With 12 labels, X(0) ≈ 139.58 and X(1) ≈ 208.75 give control x ≈ 174.17. The
        // curve leaves and arrives flat and stays within the two values' heights.
        string value = $"M {F(X(0))},{F(Y(series.Values[0]))}";
        for (int i = 1; i < count; i++)
        {
            var control = (X(i - 1) + X(i)) / 2;
            value += $" C {F(control)},{F(Y(series.Values[i - 1]))} {F(control)},{F(Y(series.Values[i]))} {F(X(i))},{F(Y(series.Values[i]))}";
        }
        return value;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cartesian-chart");
        __builder.OpenElement(2, "ul");
        __builder.AddAttribute(3, "class", "chart-legend chart-legend-inline");
        foreach (DashboardSeries series in Items)
        {
            __builder.OpenElement(4, "li");
            // Keys each legend item by label so diffing keeps buttons matched to their series when
            // Items changes.
            __builder.SetKey(series.Label);
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "type", "button");
            __builder.AddAttribute(7, "aria-pressed", !hidden.Contains(series.Label) ? "true" : "false");
            // The foreach variable is fresh on each iteration, so each handler toggles its own
            // series.
            __builder.AddAttribute<MouseEventArgs>(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(series.Label)));
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "chart-swatch");
            __builder.AddAttribute(11, "data-tone", Tone(series));
            __builder.CloseElement();
            __builder.AddContent(12, DashboardPalette.Label(series.Label));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "monthly-chart-scroll");
        __builder.AddAttribute(16, "tabindex", "0");
        __builder.AddAttribute(17, "role", "region");
        __builder.AddAttribute(18, "aria-label", Title);
        __builder.OpenElement(19, "svg");
        __builder.AddAttribute(20, "class", "monthly-chart");
        __builder.AddAttribute(21, "viewBox", "0 0 960 340");
        __builder.AddAttribute(22, "role", "img");
        __builder.AddAttribute(23, "aria-label", Title);
        // Five gridlines stepping from upper down to lower in quarters, e.g. lower 0 and upper 400
        // give 400, 300, 200, 100, 0.
        foreach (int g in Enumerable.Range(0, 5))
        {
            decimal value = upper - (upper - lower) * g / 4;
            __builder.OpenElement(24, "g");
            __builder.OpenElement(25, "line");
            __builder.AddAttribute(26, "x1", "96");
            __builder.AddAttribute(27, "x2", "940");
            __builder.AddAttribute(28, "y1", F(Y(value)));
            __builder.AddAttribute(29, "y2", F(Y(value)));
            __builder.AddAttribute(30, "class", "chart-gridline");
            __builder.CloseElement();
            __builder.OpenElement(31, "text");
            __builder.AddAttribute(32, "x", "84");
            __builder.AddAttribute(33, "y", F(Y(value) + 4));
            __builder.AddAttribute(34, "text-anchor", "end");
            __builder.AddAttribute(35, "class", "chart-axis");
            // Money values get the full currency format; others use the compact Short form.
            __builder.AddContent(36, Money ? Format(value) : Short(value));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Zero line at Y(0), which lies inside the plot because Scale includes 0.
        __builder.OpenElement(37, "line");
        __builder.AddAttribute(38, "x1", "96");
        __builder.AddAttribute(39, "x2", "940");
        __builder.AddAttribute(40, "y1", F(Y(0)));
        __builder.AddAttribute(41, "y2", F(Y(0)));
        __builder.AddAttribute(42, "class", "chart-baseline");
        __builder.CloseElement();
        foreach (DashboardSeries series in Visible)
        {
            // Series whose Kind is "column" are drawn as bars; any other kind becomes a line with
            // points.
            if (series.Kind == "column")
            {
                // Visible column series share each slot, and this series' index among them sets
                // its offset.
                var columns = Visible.Where(x => x.Kind == "column").ToList();
                // Seventy percent of the slot is split among column series and capped at 24; with
                // 12 labels and two column series, 69.17 × 0.7 / 2 ≈ 24.2 becomes 24.
                decimal width = Math.Min(24, Step * .7M / Math.Max(1, columns.Count));
                for (int i = 0; i < Math.Min(Labels.Count, series.Values.Count); i++)
                {
                    var value = series.Values[i];
                    __builder.OpenElement(43, "rect");
                    // Centres the whole group of columns on X(i), then shifts by this series'
                    // index times the width.
                    __builder.AddAttribute(44, "x", F(X(i) - columns.Count * width / 2 + columns.IndexOf(series) * width));
                    // The top edge is the higher of the value and zero, so positive bars rise from
                    // the baseline and negative bars hang below it, each as tall as the distance
                    // between Y(value) and Y(0).
                    __builder.AddAttribute(45, "y", F(Y(Math.Max(0, value))));
                    // Three units narrower than the slot share, leaving a gap between neighbouring
                    // columns.
                    __builder.AddAttribute(46, "width", F(width - 3));
                    __builder.AddAttribute(47, "height", F(Math.Abs(Y(value) - Y(0))));
                    __builder.AddAttribute(48, "rx", "3");
                    __builder.AddAttribute(49, "class", "monthly-bar");
                    __builder.AddAttribute(50, "data-tone", Tone(series));
                    __builder.OpenElement(51, "title");
                    __builder.AddContent(52, Labels[i]);
                    __builder.AddMarkupContent(53, " · ");
                    __builder.AddContent(54, series.Label);
                    __builder.AddContent(55, ": ");
                    __builder.AddContent(56, Format(value));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            else
            {
                if (series.Area && series.Values.Count > 0)
                {
                    __builder.OpenElement(57, "path");
                    // Closes the curve into a filled shape by dropping to the baseline under the
                    // last drawn point, running back under the first point, and closing the path.
                    __builder.AddAttribute(58, "d", Path(series) + $" L {F(X(Math.Min(Labels.Count, series.Values.Count) - 1))},{F(Y(0))} L {F(X(0))},{F(Y(0))} Z");
                    __builder.AddAttribute(59, "class", "chart-area");
                    __builder.AddAttribute(60, "data-tone", Tone(series));
                    __builder.CloseElement();
                }
                __builder.OpenElement(61, "path");
                __builder.AddAttribute(62, "d", Path(series));
                __builder.AddAttribute(63, "class", "dashboard-line");
                __builder.AddAttribute(64, "data-tone", Tone(series));
                __builder.CloseElement();
                for (int i = 0; i < Math.Min(Labels.Count, series.Values.Count); i++)
                {
                    var value = series.Values[i];
                    __builder.OpenElement(65, "circle");
                    __builder.AddAttribute(66, "cx", F(X(i)));
                    __builder.AddAttribute(67, "cy", F(Y(value)));
                    __builder.AddAttribute(68, "r", "4");
                    __builder.AddAttribute(69, "class", "dashboard-point");
                    // A negative point in the series labelled "Saldo" takes the "payroll" tone
                    // instead of the series tone.
                    __builder.AddAttribute(70, "data-tone", series.Label == "Saldo" && value < 0 ? "payroll" : Tone(series));
                    __builder.OpenElement(71, "title");
                    __builder.AddContent(72, Labels[i]);
                    __builder.AddMarkupContent(73, " · ");
                    __builder.AddContent(74, series.Label);
                    __builder.AddContent(75, ": ");
                    __builder.AddContent(76, Format(value));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }
        for (int i = 0; i < Labels.Count; i++)
        {
            // Copies the loop index, because a for variable is shared across iterations and the
            // handlers would otherwise all read its final value.
            int month = i;
            __builder.OpenElement(77, "g");
            __builder.OpenElement(78, "text");
            __builder.AddAttribute(79, "x", F(X(i)));
            __builder.AddAttribute(80, "y", "322");
            __builder.AddAttribute(81, "text-anchor", "middle");
            __builder.AddAttribute(82, "class", "chart-axis");
            __builder.AddContent(83, DashboardPalette.Label(Labels[i]));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(84, "\n        ");
            // An invisible hit area covering the full slot width and plot height, so hovering or
            // focusing anywhere in a period selects it.
            __builder.OpenElement(85, "rect");
            __builder.AddAttribute(86, "x", F(X(i) - Step / 2));
            __builder.AddAttribute(87, "y", "20");
            __builder.AddAttribute(88, "width", F(Step));
            __builder.AddAttribute(89, "height", "277");
            __builder.AddAttribute(90, "class", "chart-hit");
            __builder.AddAttribute(91, "tabindex", "0");
            __builder.AddAttribute(92, "aria-label", Describe(i));
            __builder.AddAttribute<MouseEventArgs>(93, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => active = month));
            __builder.AddAttribute<FocusEventArgs>(94, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => active = month));
            __builder.OpenElement(95, "title");
            __builder.AddContent(96, Describe(i));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Checked against Labels.Count because active can outlive a change to Labels between
        // renders.
        if (active >= 0 && active < Labels.Count)
        {
            __builder.OpenElement(97, "line");
            __builder.AddAttribute(98, "x1", F(X(active)));
            __builder.AddAttribute(99, "x2", F(X(active)));
            __builder.AddAttribute(100, "y1", "20");
            __builder.AddAttribute(101, "y2", "297");
            __builder.AddAttribute(102, "class", "chart-crosshair");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(103, "\n");
        __builder.OpenElement(104, "div");
        __builder.AddAttribute(105, "class", "chart-inspector");
        __builder.AddAttribute(106, "aria-live", "polite");
        // Lists each visible series' value at the active period, showing 0 where a series has no
        // value there.
        if (active >= 0 && active < Labels.Count)
        {
            __builder.OpenElement(107, "strong");
            __builder.AddContent(108, DashboardPalette.Label(Labels[active]));
            __builder.CloseElement();
            foreach (DashboardSeries series in Visible)
            {
                __builder.OpenElement(109, "span");
                __builder.AddAttribute(110, "data-tone", Tone(series));
                __builder.AddMarkupContent(111, "<i class=\"chart-swatch\"></i>");
                __builder.AddContent(112, DashboardPalette.Label(series.Label));
                __builder.AddContent(113, " ");
                __builder.OpenElement(114, "b");
                __builder.AddContent(115, Format(series.Values.ElementAtOrDefault(active)));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else
        {
            __builder.AddMarkupContent(116, "<span>Explora un período para consultar sus valores. La leyenda permite mostrar u ocultar series.</span>");
        }
        __builder.CloseElement();
        // Shown when no visible series has a non-zero value, which includes the case where every
        // series is hidden.
        if (!Visible.Any(x => x.Values.Any(v => v != 0)))
        {
            __builder.AddMarkupContent(117, "<p class=\"chart-empty\">Sin valores para esta selección.</p>");
        }
        __builder.CloseElement();
    }
}

/// <summary>
/// Card wrapper with an eyebrow line, a title, an optional description and a chart icon in a
/// header, followed by the caller's content; Tone is passed through as data-tone.
/// </summary>
public class DashboardChartPanel : ComponentBase
{
    [Parameter] public string? Description { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; } = default!;
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Eyebrow { get; set; } = "Panorama fiscal";
    [Parameter] public string Tone { get; set; } = "primary";
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "dashboard-chart-panel");
        __builder.AddAttribute(2, "data-tone", Tone);
        __builder.OpenElement(3, "header");
        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "chart-eyebrow");
        __builder.AddContent(7, Eyebrow);
        __builder.CloseElement();
        __builder.OpenElement(8, "h3");
        __builder.AddContent(9, Title);
        __builder.CloseElement();
        // Only null skips the paragraph; an empty string still renders an empty one.
        if (Description != null)
        {
            __builder.OpenElement(10, "p");
            __builder.AddContent(11, Description);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.OpenComponent<IconGlyph>(12);
        __builder.AddComponentParameter(13, "Name", "chart");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddContent(14, ChildContent);
        __builder.CloseElement();
    }
}

/// <summary>
/// Table of counts per month, direction and effect code, looked up from Cells. Clicking a non-empty
/// count raises Selected with that cell.
/// </summary>
public class CfdiStatusSummary : ComponentBase
{
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<StatusCell> Selected { get; set; }
    [Parameter] public IReadOnlyList<StatusCell> Cells { get; set; } = [];
    /// <summary>
    /// Compared exactly with StatusCell.Direction, so a cell with any other direction text matches
    /// no column.
    /// </summary>
    private static readonly string[] directions = ["Emitidos", "Recibidos"];
    /// <summary>
    /// The code is matched against StatusCell.Effect and the label is shown; the header's colspan
    /// of 5 assumes these five entries.
    /// </summary>
    private static readonly (string Code, string Label)[] effects = [("I", "Ingreso"), ("E", "Egreso"), ("P", "Pago"), ("N", "Nómina"), ("R", "Retenciones")];
    /// <summary>
    /// Indexed by StatusCell.Month: 0 is the accumulated row and 1 to 12 are the months.
    /// </summary>
    private static readonly string[] months = ["Acumulado", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre"];

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "status-summary");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "role", "region");
        __builder.AddAttribute(4, "aria-label", "Comprobantes por mes y tipo");
        __builder.OpenElement(5, "table");
        __builder.OpenElement(6, "thead");
        __builder.AddMarkupContent(7, "<tr><th rowspan=\"2\" scope=\"col\">Periodo</th><th colspan=\"5\" scope=\"colgroup\" class=\"status-issued\">Emitidos</th><th colspan=\"5\" scope=\"colgroup\" class=\"status-received\">Recibidos</th></tr>\n    ");
        __builder.OpenElement(8, "tr");
        foreach (string direction in directions)
        {
            foreach ((string Code, string Label) in effects)
            {
                __builder.OpenElement(9, "th");
                __builder.AddAttribute(10, "scope", "col");
                __builder.AddContent(11, Label);
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n    ");
        __builder.OpenElement(13, "tbody");
        // Months 1 to 12 come first and month 0 is appended so the accumulated row sits at the
        // bottom.
        foreach (int month in Enumerable.Range(1, 12).Append(0))
        {
            __builder.OpenElement(14, "tr");
            __builder.SetKey(month);
            __builder.OpenElement(15, "th");
            __builder.AddAttribute(16, "scope", "row");
            __builder.AddContent(17, months[month]);
            __builder.CloseElement();
            foreach (string direction in directions)
            {
                foreach ((string Code, string Label) effect in effects)
                {
                    // Linear scan for every cell, 13 rows by 10 columns, taking the first match if
                    // Cells holds duplicates.
                    var cell = Cells.FirstOrDefault(c => c.Month == month && c.Direction == direction && c.Effect == effect.Code);
                    __builder.OpenElement(18, "td");
                    __builder.AddAttribute(19, "class", direction == "Emitidos" ? "status-issued" : "status-received");
                    // A true value renders the attribute and false leaves it out, so styling can
                    // target non-zero cells.
                    __builder.AddAttribute(20, "data-nonzero", cell is { Count: not 0 });
                    __builder.OpenElement(21, "button");
                    __builder.AddAttribute(22, "type", "button");
                    // Disabling missing, zero and busy cells means clicks only reach Selected for
                    // cells that exist and have a count.
                    __builder.AddAttribute(23, "disabled", Busy || cell is null || cell.Count == 0);
                    __builder.AddAttribute(24, "title", $"{months[month]} · {direction} · {effect.Label}");
                    // cell is declared inside the loop, so each handler captures its own lookup
                    // result.
                    __builder.AddAttribute<MouseEventArgs>(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Selected.InvokeAsync(cell)));
                    // A missing cell is displayed as 0.
                    __builder.AddContent(26, cell?.Count ?? 0);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
