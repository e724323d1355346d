/*
 * Draws the positive values of a metric list as pie slices, plus a legend with shares and amounts.
 * With Radial set, each slice's radius also grows with its value. OnParametersSet turns Items into
 * Slice records holding the item's position in Items, its share of the positive total and an SVG
 * path, and BuildRenderTree only reads that list. Zero and negative values get no slice, and when
 * any value is negative the negatives are shown separately through DashboardBars after the pie
 * container.
 */
using System.Linq;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public class DashboardPie : ComponentBase
{
    [Parameter] public IReadOnlyList<DashboardMetric> Items { get; set; } = [];
    [Parameter] public string Title { get; set; } = "Distribución";
    [Parameter] public bool Money { get; set; }
    [Parameter] public bool Radial { get; set; }
    /// <summary>
    /// Rebuilt on each parameter set, and empty both before the first one and whenever no value is
    /// positive.
    /// </summary>
    IReadOnlyList<Slice> segments=[];
    /// <summary>
    /// Writes up to three decimals with a period, as SVG path data needs, so 85.9386 becomes
    /// "85.939".
    /// </summary>
    static string F(double value)=>value.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns a point on a circle of the given radius around the viewBox center (120,120). The
    /// angle grows clockwise because SVG's y axis points down.
    /// </summary>
    static string Point(double angle,double radius)=>F(120+radius*Math.Cos(angle))+","+F(120+radius*Math.Sin(angle));
    protected override void OnParametersSet()
    {
        // The total sums only positive values, so shares are fractions of the positive total. max
        // covers all values but is only used once a positive item exists, so it is positive then.
        // Starting at angle −π/2 puts the first slice at twelve o'clock.
        decimal total=Items.Where(x=>x.Value>0).Sum(x=>x.Value),max=Items.Select(x=>x.Value).DefaultIfEmpty(0).Max();var list=new List<Slice>();double angle=-Math.PI/2;
        // A radial radius runs from just above 64 up to 102 for the largest value, and plain
        // slices use 100. For values 30 and 10, the shares are 0.75 and 0.25, the first slice
        // spans −π/2 to π, and the radial radii are 102 and about 85.9. Each arc is drawn in two
        // halves through its midpoint so neither half exceeds π. That lets the large-arc flag stay
        // 0 even for slices over half the circle, including a single 100% slice.
        for(int i=0;i<Items.Count;i++){if(Items[i].Value<=0)continue;decimal share=Items[i].Value/total;double end=angle+(double)share*Math.PI*2,r=Radial?64+38*Math.Sqrt((double)(Items[i].Value/max)):100,mid=(angle+end)/2;string path=$"M 120,120 L {Point(angle,r)} A {F(r)},{F(r)} 0 0 1 {Point(mid,r)} A {F(r)},{F(r)} 0 0 1 {Point(end,r)} Z";list.Add(new(i,Items[i],share,path));angle=end;}
        segments=list;
    }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dashboard-pie");

        __builder.OpenElement(2, "svg");
        __builder.AddAttribute(3, "viewBox", "0 0 240 240");
        __builder.AddAttribute(4, "role", "img");
        __builder.AddAttribute(5, "aria-label", Title);

        if (segments.Count == 0)
        {
            // Draws a placeholder ring when no value is positive.
            __builder.AddMarkupContent(6, "<circle cx=\"120\" cy=\"120\" r=\"94\" class=\"pie-empty\"></circle>");
        }

        foreach (Slice segment in segments)
        {
            __builder.OpenElement(7, "path");
            __builder.AddAttribute(8, "d", segment.Path);
            __builder.AddAttribute(9, "class", "pie-segment");
            __builder.AddAttribute(10, "data-tone", DashboardPalette.Tone(segment.Item.Label, segment.Index));
            // The key is the item's position in Items, which is unique, so Blazor keeps each path
            // tied to its item across renders.
            __builder.SetKey(segment.Index);

            __builder.OpenElement(11, "title");
            __builder.AddContent(12, segment.Item.Label);
            __builder.AddContent(13, ": ");
            __builder.AddContent(14, segment.Item.Value.ToString(Money ? "C2" : "N0"));
            __builder.AddMarkupContent(15, " · ");
            // Share is a fraction, so P1 shows 0.75 as 75.0% in the current culture's format.
            __builder.AddContent(16, segment.Share.ToString("P1"));
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n");

        __builder.OpenElement(18, "ul");
        __builder.AddAttribute(19, "class", "chart-legend");

        foreach (Slice segment in segments)
        {
            __builder.OpenElement(20, "li");
            __builder.SetKey(segment.Index);

            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "chart-swatch");
            __builder.AddAttribute(23, "data-tone", DashboardPalette.Tone(segment.Item.Label, segment.Index));
            __builder.CloseElement();

            __builder.OpenElement(24, "span");
            __builder.AddContent(25, segment.Item.Label);

            __builder.OpenElement(26, "small");
            __builder.AddContent(27, segment.Share.ToString("P1"));
            __builder.AddContent(28, " del total");
            __builder.CloseElement();

            __builder.CloseElement();

            __builder.OpenElement(29, "strong");
            __builder.AddContent(30, segment.Item.Value.ToString(Money ? "C2" : "N0"));
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();

        if (segments.Count == 0)
        {
            __builder.AddMarkupContent(31, "<p class=\"chart-empty\">Sin valores para esta selección.</p>");
        }

        // The pie container closes here, so the negative-value note and bars render as its
        // siblings.
        __builder.CloseElement();

        if (Items.Any(x => x.Value < 0))
        {
            __builder.AddMarkupContent(32, "<p class=\"chart-empty\">Los importes negativos se muestran por separado para conservar su signo.</p>");
            // Only the negative items are passed, so they keep their sign instead of being folded
            // into the pie.
            __builder.OpenComponent<DashboardBars>(33);
            __builder.AddComponentParameter(34, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DashboardMetric>>(Items.Where(x => x.Value < 0).ToArray()));
            __builder.AddComponentParameter(35, "Money", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Money));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Index is the item's position in Items, counting skipped items too. Share is its fraction of
    /// the positive total, and Path is the slice's d attribute.
    /// </summary>
    sealed record Slice(int Index,DashboardMetric Item,decimal Share,string Path);
}
