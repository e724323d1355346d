/*
 * Renders a filter strip with a year dropdown, a period dropdown that lists month names, and a
 * consult button. It never changes its own Filter: each selection sends a new filter record
 * through Changed, and the parent must pass that record back as Filter before the view updates.
 * Choosing a year clears the period, and the period list comes from Options for the chosen year.
 * The consult button forwards clicks to Consult only when Busy is false and both year and period
 * are non-zero.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Threading.Tasks;

namespace ObleNo.UI.Components;

/// <summary>Filtros de ejercicio y período.</summary>
public class TransferredTaxesFilters : ComponentBase
{
    /// <summary>
    /// A Year or Period of 0 means nothing is chosen, so the default record disables both the
    /// period list and the consult button.
    /// </summary>
    [Parameter] public TransferredTaxesFilter Filter { get; set; } = new(0, 0);
    [Parameter] public TransferredTaxesOptions Options { get; set; } = new([]);
    [Parameter] public EventCallback<TransferredTaxesFilter> Changed { get; set; }
    [Parameter] public EventCallback Consult { get; set; }
    [Parameter] public bool Busy { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-filter-strip tax-filters");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "icon-field");
        builder.AddContent(4, "Ejercicio");
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "aria-label", "Ejercicio de impuestos trasladados");
        builder.AddAttribute(7, "value", Filter.Year);
        builder.AddAttribute(8, "disabled", Busy);
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, YearChanged));
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "0");
        builder.AddContent(12, "Selecciona");
        builder.CloseElement();
        // Every year option reuses sequence numbers 13 to 15, so SetKey by year lets the renderer
        // match options by value when the list changes between renders.
        foreach (int year in Options.Years)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", year);
            builder.SetKey(year);
            builder.AddContent(15, year);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "icon-field");
        builder.AddMarkupContent(19, "Período");
        builder.OpenElement(20, "select");
        builder.AddAttribute(21, "aria-label", "Período de impuestos trasladados");
        builder.AddAttribute(22, "value", Filter.Period);
        // The period list stays disabled until a year is chosen, because its options come from
        // Options.Periods for Filter.Year.
        builder.AddAttribute(23, "disabled", Busy || Filter.Year == 0);
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PeriodChanged));
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "0");
        builder.AddContent(27, "Selecciona");
        builder.CloseElement();
        foreach (int period in Options.Periods(Filter.Year))
        {
            builder.OpenElement(28, "option");
            builder.AddAttribute(29, "value", period);
            builder.SetKey(period);
            builder.AddContent(30, MonthName(period));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");

        builder.OpenComponent<IconButton>(32);
        builder.AddComponentParameter(33, "Disabled", Busy || Filter.Year == 0 || Filter.Period == 0);
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Consult));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(36, "Consultar · F12")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    Task YearChanged(ChangeEventArgs e)
    {
        // Non-numeric values are ignored, while the Selecciona option sends "0", which parses and
        // clears the year.
        if (!int.TryParse(e.Value?.ToString(), out var year)) return Task.CompletedTask;
        // Period is reset to 0 so a period picked for one year is not carried into another. For
        // example, Year 2023 Period 5 becomes Year 2024 Period 0 when 2024 is picked.
        return Changed.InvokeAsync(Filter with { Year = year, Period = 0 });
    }
    Task PeriodChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var period)) return Task.CompletedTask;
        return Changed.InvokeAsync(Filter with { Period = period });
    }
    /// <summary>
    /// The period is used as a month number, so 1 gives the first month's name in Mexican Spanish,
    /// and values outside 1 to 13 make GetMonthName throw.
    /// </summary>
    static string MonthName(int period) => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(period);
}
