/*
 * Renders year, period, status and cancellation-process selectors for a StatusFilter, plus a
 * Consultar button. The component keeps no selection of its own: each change raises Changed with a
 * new record derived from Value, and the parent must pass that record back as Value for the choice
 * to persist. Consult is raised only by the button, which stays disabled until a year is chosen.
 * Busy disables the whole fieldset at once.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class CfdiStatusFilters : ComponentBase
{
    /// <summary>
    /// Default: year 0, meaning none chosen, which disables Consultar. The other fields take the
    /// same literals that YearChanged uses when it resets the filter.
    /// </summary>
    [Parameter] public StatusFilter Value { get; set; } = new(0, "Vigentes", "Todos", 0);
    [Parameter] public IReadOnlyList<int> Years { get; set; } = [];
    [Parameter] public IReadOnlyList<string> Processes { get; set; } = ["Todos"];
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<StatusFilter> Changed { get; set; }
    [Parameter] public EventCallback Consult { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "fieldset");
        __builder.AddAttribute(1, "class", "status-filters");
        // Blazor renders a boolean attribute only when it is true, so every control inside is
        // disabled exactly while Busy holds.
        __builder.AddAttribute(2, "disabled", Busy);

        __builder.OpenElement(3, "label");
        __builder.AddAttribute(4, "class", "icon-field");
        __builder.AddContent(5, "Ejercicio");
        __builder.OpenElement(6, "select");
        __builder.AddAttribute(7, "value", Value.Year);
        __builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, YearChanged));
        __builder.OpenElement(9, "option");
        // The "0" option matches Year 0, so the placeholder stays selected until a real year is
        // picked.
        __builder.AddAttribute(10, "value", "0");
        __builder.AddContent(11, "Selecciona ejercicio");
        __builder.CloseElement();
        foreach (var year in Years)
        {
            __builder.OpenElement(12, "option");
            __builder.AddAttribute(13, "value", year);
            __builder.AddContent(14, year);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(16, "label");
        __builder.AddAttribute(17, "class", "icon-field");
        __builder.AddContent(18, "Periodo");
        __builder.OpenElement(19, "select");
        __builder.AddAttribute(20, "value", Value.Period);
        __builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PeriodChanged));
        __builder.OpenElement(22, "option");
        // Period 0 stands for the whole year, and months 1 to 12 follow.
        __builder.AddAttribute(23, "value", "0");
        __builder.AddContent(24, "Todo el ejercicio");
        __builder.CloseElement();
        for (var month = 1; month <= 12; month++)
        {
            __builder.OpenElement(25, "option");
            __builder.AddAttribute(26, "value", month);
            __builder.AddContent(27, MonthName(month));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(29, "label");
        __builder.AddAttribute(30, "class", "icon-field");
        __builder.AddContent(31, "Estatus");
        __builder.OpenElement(32, "select");
        __builder.AddAttribute(33, "value", Value.Status);
        __builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StatusChanged));
        // These options carry no value attribute, so the browser reports their text. That text is
        // the exact string stored in Value.Status.
        __builder.OpenElement(35, "option");
        __builder.AddContent(36, "Vigentes");
        __builder.CloseElement();
        __builder.OpenElement(37, "option");
        __builder.AddContent(38, "Cancelados");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(40, "label");
        __builder.AddAttribute(41, "class", "icon-field");
        __builder.AddContent(42, "Proceso de cancelación");
        __builder.OpenElement(43, "select");
        __builder.AddAttribute(44, "value", Value.Process);
        __builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProcessChanged));
        // Options also report their text here, so each process string passes through unchanged as
        // Value.Process.
        foreach (var process in Processes)
        {
            __builder.OpenElement(46, "option");
            __builder.AddContent(47, process);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenComponent<IconButton>(49);
        __builder.AddComponentParameter(50, "Variant", "primary");
        __builder.AddComponentParameter(51, "Icon", "search");
        // Consulting needs a year. Picking the placeholder again sets Year back to 0 and
        // re-disables the button.
        __builder.AddComponentParameter(52, "Disabled", Value.Year is 0);
        __builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Consult));
        __builder.AddComponentParameter(54, "ChildContent", (RenderFragment)(content => content.AddContent(55, "Consultar")));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// A new year rebuilds the filter from the default literals, discarding the chosen period,
    /// status and process. Text that does not parse raises nothing. Example: picking "2023" raises
    /// a filter with year 2023 and the defaults.
    /// </summary>
    private Task YearChanged(ChangeEventArgs e) => int.TryParse(e.Value?.ToString(), out var year) ? Changed.InvokeAsync(new StatusFilter(year, "Vigentes", "Todos", 0)) : Task.CompletedTask;
    /// <summary>
    /// Only Period changes. An unparsable value raises nothing, and "0" selects the whole year.
    /// </summary>
    private Task PeriodChanged(ChangeEventArgs e) => int.TryParse(e.Value?.ToString(), out var month) ? Changed.InvokeAsync(Value with { Period = month }) : Task.CompletedTask;
    private Task StatusChanged(ChangeEventArgs e) => Changed.InvokeAsync(Value with { Status = e.Value?.ToString() ?? "Vigentes", Process = "Todos" });
    private Task ProcessChanged(ChangeEventArgs e) => Changed.InvokeAsync(Value with { Process = e.Value?.ToString() ?? "Todos" });
    /// <summary>
    /// es-MX month names are lowercase, so the first character is uppercased. For example, 1 gives
    /// "enero", which becomes "Enero".
    /// </summary>
    private static string MonthName(int month) { var name = System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month); return char.ToUpperInvariant(name[0]) + name[1..]; }
}
