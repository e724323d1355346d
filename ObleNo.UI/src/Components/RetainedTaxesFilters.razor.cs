/*
 * Draws the Ejercicio and Período selects and the Consultar button. It keeps no filter state of
 * its own: each selection raises Changed with a modified copy of Filter, and it relies on the
 * parent to pass the updated Filter back as a parameter. The value 0 means nothing is selected. A
 * year of 0 disables the period select, and the button needs both a year and a period. The period
 * choices come from Options.Periods for the current year.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace ObleNo.UI.Components;

/// <summary>
/// Barra de filtros del visor de retenciones: Ejercicio, Período y Consultar.
/// </summary>
public class RetainedTaxesFilters : ComponentBase
{
    /// <summary>Combos disponibles.</summary>
    [Parameter]
    public RetainedTaxesOptions Options { get; set; } = new([]);

    /// <summary>Filtro actual.</summary>
    [Parameter]
    public RetainedTaxesFilter Filter { get; set; } = new(0, 0);

    /// <summary>Indica consulta en curso.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>Solicita el cambio de un filtro.</summary>
    [Parameter]
    public EventCallback<RetainedTaxesFilter> Changed { get; set; }

    /// <summary>Ejecuta la consulta bajo los filtros.</summary>
    [Parameter]
    public EventCallback Consult { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-filter-strip tax-filters");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "icon-field");
        builder.AddContent(4, "Ejercicio");
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "aria-label", "Ejercicio de retenciones");
        // The value 0 matches the "Selecciona" option, so an unset year shows that option.
        builder.AddAttribute(7, "value", Filter.Year);
        builder.AddAttribute(8, "disabled", Busy);
        // The binding is one-way: a choice only sticks once the parent updates Filter in response
        // to Changed.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, YearChanged));
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value", "0");
        builder.AddContent(12, "Selecciona");
        builder.CloseElement();
        foreach (var year in Options.Years)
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
        builder.AddAttribute(21, "aria-label", "Período de retenciones");
        builder.AddAttribute(22, "value", Filter.Period);
        // The period cannot be picked until a year is chosen, because the period list depends on
        // the year.
        builder.AddAttribute(23, "disabled", Busy || Filter.Year == 0);
        builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PeriodChanged));
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "0");
        builder.AddContent(27, "Selecciona");
        builder.CloseElement();
        foreach (var period in Options.Periods(Filter.Year))
        {
            builder.OpenElement(28, "option");
            builder.AddAttribute(29, "value", period);
            builder.SetKey(period);
            // GetMonthName expects 1 to 12 here. For example, 3 gives "marzo" under es-MX. Values
            // outside 1 to 13 throw ArgumentOutOfRangeException.
            builder.AddContent(30, MonthName(period));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");

        builder.OpenComponent<IconButton>(32);
        // Consulting needs both a year and a period other than 0, and no query in progress.
        builder.AddComponentParameter(33, "Disabled", Busy || Filter.Year == 0 || Filter.Period == 0);
        // The parent's Consult callback is forwarded directly, and the click arguments are not
        // passed on.
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Consult));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(36, "Consultar · F12")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private Task YearChanged(ChangeEventArgs e)
    {
        // A value that does not parse as an integer is ignored, and Changed is not raised.
        if (!int.TryParse(e.Value?.ToString(), out var year))
        {
            return Task.CompletedTask;
        }

        // Changing the year resets the period to 0, so a month chosen for the previous year is not
        // carried over. Picking "Selecciona" sends year 0, which disables the period select and
        // the button again.
        return Changed.InvokeAsync(Filter with { Year = year, Period = 0 });
    }

    private Task PeriodChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var period))
        {
            return Task.CompletedTask;
        }

        // Only the period changes; the year already in Filter is kept.
        return Changed.InvokeAsync(Filter with { Period = period });
    }

    private static string MonthName(int period)
        => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(period);
}
