/*
 * Lets the user pick a base year and month and a compared year and month, then raises OnCompare
 * with that pair. Edits go into a private draft copied from Value, so the parent only hears of a
 * choice when Compare fires; each change handler replaces draft with an updated copy, and each
 * month list depends on the year held in draft. Busy disables every control. The button stays
 * disabled, and Compare sends nothing, while both sides name the same year and month.
 */
using System.Globalization;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
public class DashboardComparisonFilters : ComponentBase {
    /// <summary>
    /// Parent-owned selection; it is never written here, only copied into draft when parameters are
    /// set.
    /// </summary>
    [Parameter][EditorRequired] public DashboardPeriodSelection Value { get; set; } = new DashboardPeriodSelection(0, 1, 0, 1);
    [Parameter] public bool Busy { get; set; }
    [Parameter] public IReadOnlyList<int> Years { get; set; } = Array.Empty<int>();
    /// <summary>
    /// Maps a year to how many months it offers; a year missing from the map is treated as offering
    /// all 12.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<int, int> AvailablePeriods { get; set; } = new Dictionary<int, int>();
    [Parameter] public EventCallback<DashboardPeriodSelection> OnCompare { get; set; }
    private DashboardPeriodSelection draft = new DashboardPeriodSelection(0, 1, 0, 1);
    private bool SamePeriod => draft.BaseYear == draft.ComparedYear && draft.BasePeriod == draft.ComparedPeriod;
    /// <summary>
    /// Runs whenever the parent supplies parameters, including on its re-renders, and replaces
    /// draft with Value, so choices not yet sent through Compare are reset to the parent's
    /// selection.
    /// </summary>
    protected override void OnParametersSet() => draft = Value;
    /// <summary>
    /// Yields months 1 through the year's count clamped to 1..12: a count of 5 gives 1-5, 0 or a
    /// negative gives just 1, 20 gives 1-12, and an unknown year gives 1-12. The result is never
    /// empty, so Last() in the year handlers always has an element.
    /// </summary>
    private IEnumerable<int> Months(int year) => Enumerable.Range(1, Math.Clamp(AvailablePeriods.GetValueOrDefault(year, 12), 1, 12));
    /// <summary>
    /// The fixed year and day only anchor a valid date; just the month is used, and its name
    /// follows the current culture. Callers pass values from Months, so month is always 1 to 12.
    /// </summary>
    private static string MonthName(int month) => new DateTime(2000, month, 1).ToString("MMMM", CultureInfo.CurrentCulture);
    /// <summary>
    /// Input that does not parse leaves draft unchanged. Changing the year also caps the month at
    /// the new year's last offered month: month 9 moved to a year with 5 periods becomes 5, while
    /// month 3 stays 3.
    /// </summary>
    private void ChangeBaseYear(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out var year)) draft = draft with { BaseYear = year, BasePeriod = Math.Min(draft.BasePeriod, Months(year).Last()) }; }
    /// <summary>
    /// No cap is applied here; the options rendered from Months limit what the select can send.
    /// </summary>
    private void ChangeBasePeriod(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out var period)) draft = draft with { BasePeriod = period }; }
    private void ChangeComparedYear(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out var year)) draft = draft with { ComparedYear = year, ComparedPeriod = Math.Min(draft.ComparedPeriod, Months(year).Last()) }; }
    private void ChangeComparedPeriod(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out var period)) draft = draft with { ComparedPeriod = period }; }
    /// <summary>
    /// A same-period pair completes at once without invoking OnCompare, matching the disabled
    /// button.
    /// </summary>
    private Task Compare() => SamePeriod ? Task.CompletedTask : OnCompare.InvokeAsync(draft);
    /// <summary>
    /// Sequence numbers are fixed per source position, repeating inside the loops, which is what
    /// the renderer uses to match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "comparison-filters");
        __builder.AddAttribute(2, "aria-label", "Períodos a comparar");
        __builder.AddAttribute(3, "b-suo16qm0e5");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "comparison-filter-group");
        __builder.AddAttribute(6, "b-suo16qm0e5");
        __builder.AddMarkupContent(7, "<span b-suo16qm0e5>Período base</span>\n        ");
        __builder.OpenElement(8, "label");
        __builder.AddAttribute(9, "class", "icon-field");
        __builder.AddAttribute(10, "b-suo16qm0e5");
        __builder.AddMarkupContent(11, "Ejercicio\n            ");
        __builder.OpenElement(12, "select");
        // The select shows draft rather than Value, so after a handler updates draft the re-render
        // displays the new choice.
        __builder.AddAttribute(13, "value", draft.BaseYear);
        __builder.AddAttribute(14, "disabled", Busy);
        // A callback created with this component as receiver re-renders it after the handler runs,
        // which rebuilds the month list for a new year.
        __builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeBaseYear));
        __builder.AddAttribute(16, "b-suo16qm0e5");
        foreach (var year in Years) {
            __builder.OpenElement(17, "option");
            __builder.AddAttribute(18, "value", year);
            __builder.AddAttribute(19, "b-suo16qm0e5");
            __builder.AddContent(20, year);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n        ");
        __builder.OpenElement(22, "label");
        __builder.AddAttribute(23, "class", "icon-field");
        __builder.AddAttribute(24, "b-suo16qm0e5");
        __builder.AddMarkupContent(25, "Mes\n            ");
        __builder.OpenElement(26, "select");
        __builder.AddAttribute(27, "value", draft.BasePeriod);
        __builder.AddAttribute(28, "disabled", Busy);
        __builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeBasePeriod));
        __builder.AddAttribute(30, "b-suo16qm0e5");
        foreach (var month in Months(draft.BaseYear)) {
            __builder.OpenElement(31, "option");
            __builder.AddAttribute(32, "value", month);
            __builder.AddAttribute(33, "b-suo16qm0e5");
            __builder.AddContent(34, MonthName(month));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\n    ");
        __builder.AddMarkupContent(36, "<span class=\"comparison-versus\" aria-hidden=\"true\" b-suo16qm0e5>VS</span>\n    ");
        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "class", "comparison-filter-group compared");
        __builder.AddAttribute(39, "b-suo16qm0e5");
        __builder.AddMarkupContent(40, "<span b-suo16qm0e5>Período comparado</span>\n        ");
        __builder.OpenElement(41, "label");
        __builder.AddAttribute(42, "class", "icon-field");
        __builder.AddAttribute(43, "b-suo16qm0e5");
        __builder.AddMarkupContent(44, "Ejercicio\n            ");
        __builder.OpenElement(45, "select");
        __builder.AddAttribute(46, "value", draft.ComparedYear);
        __builder.AddAttribute(47, "disabled", Busy);
        __builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeComparedYear));
        __builder.AddAttribute(49, "b-suo16qm0e5");
        foreach (var year in Years) {
            __builder.OpenElement(50, "option");
            __builder.AddAttribute(51, "value", year);
            __builder.AddAttribute(52, "b-suo16qm0e5");
            __builder.AddContent(53, year);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(54, "\n        ");
        __builder.OpenElement(55, "label");
        __builder.AddAttribute(56, "class", "icon-field");
        __builder.AddAttribute(57, "b-suo16qm0e5");
        __builder.AddMarkupContent(58, "Mes\n            ");
        __builder.OpenElement(59, "select");
        __builder.AddAttribute(60, "value", draft.ComparedPeriod);
        __builder.AddAttribute(61, "disabled", Busy);
        __builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeComparedPeriod));
        __builder.AddAttribute(63, "b-suo16qm0e5");
        foreach (var month in Months(draft.ComparedYear)) {
            __builder.OpenElement(64, "option");
            __builder.AddAttribute(65, "value", month);
            __builder.AddAttribute(66, "b-suo16qm0e5");
            __builder.AddContent(67, MonthName(month));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\n    ");
        __builder.OpenComponent<IconButton>(69);
        __builder.AddComponentParameter(70, "Variant", "primary");
        // Mirrors the check in Compare, so a same-period pair can be neither clicked nor sent.
        __builder.AddComponentParameter(71, "Disabled", Busy || SamePeriod);
        __builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Compare));
        __builder.AddAttribute(73, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(74, "Comparar períodos");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
