/*
 * Blazor code-behind that takes a two-period selection, year lists, a comparison view and a busy
 * flag from its parent, and hands a chosen selection back through OnCompare; it formats the view's
 * base and compared periods as month labels.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class DashboardPeriodComparison
{
    /// <summary>
    /// The default only keeps the property non-null until the parent assigns one.
    /// </summary>
    [Parameter, EditorRequired] public DashboardPeriodSelection Selection { get; set; } = new(0, 1, 0, 1);
    [Parameter] public IReadOnlyList<int> Years { get; set; } = Array.Empty<int>();
    [Parameter] public IReadOnlyDictionary<int, int> AvailablePeriods { get; set; } = new Dictionary<int, int>();
    [Parameter] public DashboardPeriodComparisonView? View { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<DashboardPeriodSelection> OnCompare { get; set; }

    private static string PeriodLabel(int year, int period)
    {
        // The period is used as a month, so it must be 1–12 and the year a valid DateTime year, or
        // this throws; (2024, 3) gives "Mar 2024" under an English culture.
        return new DateTime(year, period, 1).ToString("MMM yyyy");
    }

    private static string BaseLabel(DashboardPeriodComparisonView view) => PeriodLabel(view.Selection.BaseYear, view.Selection.BasePeriod);
    private static string ComparedLabel(DashboardPeriodComparisonView view) => PeriodLabel(view.Selection.ComparedYear, view.Selection.ComparedPeriod);
}
