/*
 * Renders a strip of four cascading selects (query direction, year, period, voucher effect) and a
 * Consultar button for related documents. The component keeps no filter state of its own. Each
 * change raises Changed with a copy of Filter in which one field is replaced, and a select only
 * shows its new value once the parent passes that copy back. Options supplies the choices, and the
 * year, period and effect lists are narrowed by the current Filter. Busy disables every control.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Threading.Tasks;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public class RelatedDocumentsFilters: ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dashboard-filter-strip");

        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "class", "icon-field");
        __builder.AddContent(4, "Tipo de consulta");

        __builder.OpenElement(5, "select");
        __builder.AddAttribute(6, "aria-label", "Consulta de relacionados");
        __builder.AddAttribute(7, "value", Filter.Direction);
        __builder.AddAttribute(8, "disabled", Busy);
        // Only Direction is replaced in the copy; Year, Month and Effect keep their values. A
        // missing value becomes the empty string, which disables the year select.
        __builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Changed.InvokeAsync(Filter with { Direction = e.Value?.ToString() ?? string.Empty })));

        __builder.OpenElement(10, "option");
        __builder.AddAttribute(11, "value");
        __builder.AddContent(12, "Selecciona");
        __builder.CloseElement();

        foreach (var direction in Options.Directions)
        {
            __builder.OpenElement(13, "option");
            __builder.AddAttribute(14, "value", direction);
            __builder.SetKey(direction);
            __builder.AddContent(15, direction);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(16, "\n    ");
        __builder.OpenElement(17, "label");
        __builder.AddAttribute(18, "class", "icon-field");
        __builder.AddContent(19, "Ejercicio");

        __builder.OpenElement(20, "select");
        __builder.AddAttribute(21, "aria-label", "Ejercicio de relacionados");
        __builder.AddAttribute(22, "value", Filter.Year);
        // Year stays disabled until a direction is chosen, since its options come from
        // Options.Years for that direction.
        __builder.AddAttribute(23, "disabled", Busy || Filter.Direction.Length == 0);
        __builder.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, YearChanged));

        __builder.OpenElement(25, "option");
        // "0" is the unselected year. Picking it parses to 0, which disables the period, effect
        // and Consultar controls again.
        __builder.AddAttribute(26, "value", "0");
        __builder.AddContent(27, "Selecciona");
        __builder.CloseElement();

        foreach (var year in Options.Years(Filter.Direction))
        {
            __builder.OpenElement(28, "option");
            __builder.AddAttribute(29, "value", year);
            __builder.SetKey(year);
            __builder.AddContent(30, year);
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(31, "\n    ");
        __builder.OpenElement(32, "label");
        __builder.AddAttribute(33, "class", "icon-field");
        __builder.AddMarkupContent(34, "Período");

        __builder.OpenElement(35, "select");
        __builder.AddAttribute(36, "aria-label", "Período de relacionados");
        __builder.AddAttribute(37, "value", Filter.Month);
        // The period select, the effect select and the button unlock only once Year is nonzero.
        __builder.AddAttribute(38, "disabled", Busy || Filter.Year == 0);
        __builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, MonthChanged));

        __builder.OpenElement(40, "option");
        // 0 stands for all periods; any other value is a month number.
        __builder.AddAttribute(41, "value", "0");
        __builder.AddContent(42, "Todos");
        __builder.CloseElement();

        foreach (var month in Options.Months(Filter))
        {
            __builder.OpenElement(43, "option");
            __builder.AddAttribute(44, "value", month);
            __builder.SetKey(month);
            // Month names come from Mexican Spanish regardless of the user's culture, so month 1
            // shows as "enero". GetMonthName accepts only 1 to 13, so Options.Months must yield
            // values in that range or the render throws.
            __builder.AddContent(45, CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(46, "\n    ");
        __builder.OpenElement(47, "label");
        __builder.AddAttribute(48, "class", "icon-field");
        __builder.AddContent(49, "Comprobante");

        __builder.OpenElement(50, "select");
        __builder.AddAttribute(51, "aria-label", "Comprobante de relacionados");
        __builder.AddAttribute(52, "value", Filter.Effect);
        __builder.AddAttribute(53, "disabled", Busy || Filter.Year == 0);
        __builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Changed.InvokeAsync(Filter with { Effect = e.Value?.ToString() ?? string.Empty })));

        __builder.OpenElement(55, "option");
        __builder.AddAttribute(56, "value", "Todos");
        __builder.AddContent(57, "Todos");
        __builder.CloseElement();

        foreach (var effect in Options.Effects(Filter))
        {
            __builder.OpenElement(58, "option");
            __builder.AddAttribute(59, "value", effect);
            __builder.SetKey(effect);
            __builder.AddContent(60, DashboardPalette.Label(effect));
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(61, "\n    ");
        __builder.OpenComponent<IconButton>(62);
        // Uses the same rule as the period and effect selects: disabled while busy or while no
        // year is chosen.
        __builder.AddComponentParameter(63, nameof(IconButton.Disabled), Busy || Filter.Year == 0);
        __builder.AddComponentParameter(64, nameof(IconButton.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, Consult));
        __builder.AddAttribute(65, nameof(IconButton.ChildContent), (RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(66, "Consultar");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    private Task YearChanged(ChangeEventArgs e)
    {
        // A value that is not an integer leaves the filter unchanged and raises nothing. "0"
        // parses and is passed on.
        if (!int.TryParse(e.Value?.ToString(), out var year))
        {
            return Task.CompletedTask;
        }
        return Changed.InvokeAsync(Filter with { Year = year });
    }
    private Task MonthChanged(ChangeEventArgs e)
    {
        // Applies the same parsing rule as YearChanged to the period. "0" passes on as the
        // all-periods choice.
        if (!int.TryParse(e.Value?.ToString(), out var month))
        {
            return Task.CompletedTask;
        }
        return Changed.InvokeAsync(Filter with { Month = month });
    }

    [Parameter]
    public RelatedDocumentsOptions Options { get; set; } = new([]);

    [Parameter]
    public RelatedDocumentsFilter Filter { get; set; } = new(string.Empty, 0, 0, "Todos");

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<RelatedDocumentsFilter> Changed { get; set; }

    [Parameter]
    public EventCallback Consult { get; set; }
}
