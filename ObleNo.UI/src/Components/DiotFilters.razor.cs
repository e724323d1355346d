/*
 * Holds the parameters of a year and period picker. Changes go back to the parent through
 * YearChanged and PeriodChanged, which lets the parent bind Year and Period two ways. Consult and
 * Cancel are actions the parent receives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class DiotFilters
{
    [Parameter] public int Year { get; set; }
    [Parameter] public int Period { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public IReadOnlyList<int> Years { get; set; } = Array.Empty<int>();
    [Parameter] public EventCallback<int> YearChanged { get; set; }
    [Parameter] public EventCallback<int> PeriodChanged { get; set; }
    [Parameter] public EventCallback Consult { get; set; }
    [Parameter] public EventCallback Cancel { get; set; }

    /// <summary>
    /// A null or non-numeric value reaches the parent as 0 and does not throw, so "2024" sends 2024
    /// and an empty option sends 0.
    /// </summary>
    private Task ChangeYear(ChangeEventArgs e) => YearChanged.InvokeAsync(int.TryParse(e.Value?.ToString(), out var value) ? value : 0);
    private Task ChangePeriod(ChangeEventArgs e) => PeriodChanged.InvokeAsync(int.TryParse(e.Value?.ToString(), out var value) ? value : 0);

    private static string MonthName(int month)
    {
        // Names always use es-MX, whatever the current culture, which gives lowercase text;
        // uppercasing the first letter turns month 3 into "Marzo".
        var name = System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);
        return char.ToUpperInvariant(name[0]) + name[1..];
    }
}
