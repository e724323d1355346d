/*
 * Renders the pre-close filter card: a year dropdown filled from Years, a month dropdown for
 * January to December using Mexican Spanish names, and a button that raises Evaluate. The
 * component never changes Year or Period itself. Each selection is parsed and passed to
 * YearChanged or PeriodChanged, and the parent must send the new value back as a parameter. While
 * Busy is true, both dropdowns and the run button are disabled, and a Cancel button appears that
 * raises Cancel.
 */
#pragma warning disable BL0007

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class FiscalPreCloseFilters : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every emitted element so scoped stylesheet rules match
    /// only this component's markup.
    /// </summary>
    private const string Scope = "b-27osr8i5f9";

    [Parameter]
    public int Year { get; set; }

    [Parameter]
    public int Period { get; set; }

    [Parameter]
    public IReadOnlyList<int> Years { get; set; } = [];

    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// Named after Year, so a parent can use two-way binding on Year; the same pattern applies to
    /// Period and PeriodChanged.
    /// </summary>
    [Parameter]
    public EventCallback<int> YearChanged { get; set; }

    [Parameter]
    public EventCallback<int> PeriodChanged { get; set; }

    [Parameter]
    public EventCallback Evaluate { get; set; }

    [Parameter]
    public EventCallback Cancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IconCard>(0);
        builder.AddComponentParameter(1, "Class", "preclose-filter-card");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(3, "div");
            card.AddAttribute(4, "class", "preclose-filters");
            card.AddAttribute(5, Scope);

            card.OpenElement(6, "label");
            card.AddAttribute(7, Scope);
            card.AddContent(8, "Ejercicio");
            card.OpenElement(9, "select");
            // The select shows the option whose value equals Year; with Year 0 the "Seleccionar"
            // placeholder is shown.
            card.AddAttribute(10, "value", Year);
            // When Busy is false, Blazor omits the attribute instead of writing disabled="false",
            // so the select stays enabled.
            card.AddAttribute(11, "disabled", Busy);
            card.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeYear));
            card.AddAttribute(13, Scope);
            card.OpenElement(14, "option");
            // The placeholder carries value "0", which ChangeYear parses to 0, so picking it
            // clears the year selection.
            card.AddAttribute(15, "value", "0");
            card.AddAttribute(16, Scope);
            card.AddContent(17, "Seleccionar");
            card.CloseElement();
            foreach (var year in Years)
            {
                card.OpenElement(18, "option");
                card.AddAttribute(19, "value", year);
                card.AddAttribute(20, Scope);
                card.AddContent(21, year);
                card.CloseElement();
            }
            card.CloseElement();
            card.CloseElement();

            card.AddMarkupContent(22, "\n        ");
            card.OpenElement(23, "label");
            card.AddAttribute(24, Scope);
            card.AddContent(25, "Mes");
            card.OpenElement(26, "select");
            card.AddAttribute(27, "value", Period);
            card.AddAttribute(28, "disabled", Busy);
            card.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangePeriod));
            card.AddAttribute(30, Scope);
            card.OpenElement(31, "option");
            card.AddAttribute(32, "value", "0");
            card.AddAttribute(33, Scope);
            card.AddContent(34, "Seleccionar");
            card.CloseElement();
            // The options carry values 1 to 12, always within GetMonthName's accepted range.
            for (var month = 1; month <= 12; month++)
            {
                card.OpenElement(35, "option");
                card.AddAttribute(36, "value", month);
                card.AddAttribute(37, Scope);
                card.AddContent(38, MonthName(month));
                card.CloseElement();
            }
            card.CloseElement();
            card.CloseElement();

            card.AddMarkupContent(39, "\n        ");
            card.OpenElement(40, "div");
            card.AddAttribute(41, "class", "preclose-filter-actions");
            card.AddAttribute(42, Scope);
            card.OpenComponent<IconButton>(43);
            card.AddComponentParameter(44, "Variant", "primary");
            // The run button stays disabled until both a year and a month above zero are chosen,
            // and while an evaluation is running.
            card.AddComponentParameter(45, "Disabled", Busy || Year <= 0 || Period <= 0);
            card.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Evaluate));
            card.AddAttribute(47, "ChildContent", (RenderFragment)(content => content.AddContent(48, "Ejecutar precierre")));
            card.CloseComponent();
            // Cancel is rendered only during a run, since there is nothing to cancel otherwise.
            if (Busy)
            {
                card.OpenComponent<IconButton>(49);
                card.AddComponentParameter(50, "Variant", "danger");
                card.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                card.AddAttribute(52, "ChildContent", (RenderFragment)(content => content.AddContent(53, "Cancelar")));
                card.CloseComponent();
            }
            card.CloseElement();

            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Null or non-numeric values become 0, the same as choosing the placeholder, so the parent
    /// always receives an integer.
    /// </summary>
    private Task ChangeYear(ChangeEventArgs e)
        => YearChanged.InvokeAsync(int.TryParse(e.Value?.ToString(), out var value) ? value : 0);

    private Task ChangePeriod(ChangeEventArgs e)
        => PeriodChanged.InvokeAsync(int.TryParse(e.Value?.ToString(), out var value) ? value : 0);

    /// <summary>
    /// Takes the month name from the es-MX calendar and uppercases its first letter, e.g. "enero"
    /// becomes "Enero".
    /// </summary>
    private static string MonthName(int month)
    {
        var text = System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);
        return char.ToUpperInvariant(text[0]) + text[1..];
    }
}
