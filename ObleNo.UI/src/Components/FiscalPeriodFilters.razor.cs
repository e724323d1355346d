/*
 * Renders the filter bar for a fiscal query: an optional direction select, a year select, a month
 * select and a Consultar button. It works as a controlled component. Selections are not stored
 * here; they are sent up through YearChanged, MonthChanged and DirectionChanged, and the parent
 * must pass the new values back as parameters for the selects to show them. Busy disables every
 * control at once, and the button can raise Consult only when the current parameters allow a
 * query.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class FiscalPeriodFilters : ComponentBase
{
    /// <summary>Mes de la consulta. 0 = Todo.</summary>
    [Parameter] public int Month { get; set; }

    /// <summary>Indica si existe la opción Todo para el año fiscal.</summary>
    [Parameter] public bool AllYears { get; set; }

    /// <summary>Ejercicio de la consulta.</summary>
    [Parameter] public int Year { get; set; } = -1;

    [Parameter] public IReadOnlyList<int> Years { get; set; } = [];

    [Parameter] public IReadOnlyList<int> Months { get; set; } = [];

    /// <summary>Dirección de la consulta.</summary>
    [Parameter] public string Direction { get; set; } = "";

    /// <summary>
    /// An empty list hides the direction select and removes the direction requirement from the
    /// button.
    /// </summary>
    [Parameter] public IReadOnlyList<string> Directions { get; set; } = [];

    /// <summary>Bloquea los controles mientras la consulta está en proceso.</summary>
    [Parameter] public bool Busy { get; set; }

    [Parameter] public EventCallback<int> YearChanged { get; set; }

    [Parameter] public EventCallback<int> MonthChanged { get; set; }

    [Parameter] public EventCallback<string> DirectionChanged { get; set; }

    [Parameter] public EventCallback Consult { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "status-filters");

        if (Directions.Count > 0)
        {
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "icon-field");
            builder.AddContent(4, "Consulta");
            builder.OpenElement(5, "select");
            builder.AddAttribute(6, "value", Direction);
            builder.AddAttribute(7, "disabled", Busy);
            // A null value is reported as an empty string, which is also what the Selecciona
            // option sends.
            builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => DirectionChanged.InvokeAsync(e.Value?.ToString() ?? string.Empty)));
            builder.OpenElement(9, "option");
            // Adding the attribute without a value gives the option an empty value, so it stands
            // for no direction chosen.
            builder.AddAttribute(10, "value");
            builder.AddContent(11, "Selecciona");
            builder.CloseElement();
            foreach (var direction in Directions)
            {
                builder.OpenElement(12, "option");
                builder.AddAttribute(13, "value", direction);
                builder.AddContent(14, direction);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "icon-field");
        builder.AddContent(17, "Ejercicio");
        builder.OpenElement(18, "select");
        // The default Year of -1 matches the Selecciona option, so an unset year shows the
        // placeholder.
        builder.AddAttribute(19, "value", Year);
        builder.AddAttribute(20, "disabled", Busy);
        builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeYear));
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "-1");
        builder.AddContent(24, "Selecciona");
        builder.CloseElement();
        if (AllYears)
        {
            builder.OpenElement(25, "option");
            builder.AddAttribute(26, "value", "0");
            builder.AddContent(27, "Todo");
            builder.CloseElement();
        }
        foreach (var year in Years)
        {
            builder.OpenElement(28, "option");
            builder.AddAttribute(29, "value", year);
            builder.AddContent(30, year);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n    ");

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "icon-field");
        builder.AddMarkupContent(34, "Período");
        builder.OpenElement(35, "select");
        builder.AddAttribute(36, "value", Month);
        builder.AddAttribute(37, "disabled", Busy || !(Year > 0));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeMonth));
        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", "0");
        builder.AddContent(41, "Todo");
        builder.CloseElement();
        foreach (var month in Months)
        {
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", month);
            builder.AddContent(44, CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n    ");

        builder.OpenComponent<IconButton>(46);
        // && binds tighter than ||, so this reads Busy || Year < 0 || (Directions.Count > 0 &&
        // Direction.Length == 0). For example, Year 0 with no directions leaves the button
        // enabled, while a positive Year with directions offered but none chosen disables it.
        builder.AddComponentParameter(47, "Disabled", Busy || Year < 0 || Directions.Count > 0 && Direction.Length == 0);
        builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Consult));
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(b => b.AddContent(50, "Consultar")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Text that does not parse as an integer is ignored and no callback fires. Choosing Selecciona
    /// parses "-1" and sends -1 up.
    /// </summary>
    private Task ChangeYear(ChangeEventArgs e)
        => int.TryParse(e.Value?.ToString(), out var year) ? YearChanged.InvokeAsync(year) : Task.CompletedTask;

    private Task ChangeMonth(ChangeEventArgs e)
        => int.TryParse(e.Value?.ToString(), out var month) ? MonthChanged.InvokeAsync(month) : Task.CompletedTask;
}
