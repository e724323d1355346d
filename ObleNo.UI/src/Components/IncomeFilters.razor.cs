/*
 * Renders the filter strip for CFDI income queries: direction, year, month, RFC text, four
 * multi-selects and a consult button. No control changes Filter in place. Each raises Changed with
 * a copy made by a with-expression, so the parent must pass the updated Filter back before the
 * controls can show it. Choices are chained: changing direction clears year and period, and
 * changing year clears period, because the years offered depend on the direction. The multi-select
 * option lists are recomputed from Options in OnParametersSet, before each render that follows new
 * parameters.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Linq;

namespace ObleNo.UI.Components;

/// <summary>
/// Barra de consulta de ingresos CFDI con filtros encadenados. Mantiene todos los controles
/// disponibles, pero evita valores imposibles: al cambiar el año se limpia el periodo que
/// pertenecía a otro ejercicio.
/// </summary>
public class IncomeFilters : ComponentBase
{
    /// <summary>
    /// These defaults give non-null Options and Filter, so a render before the parent supplies them
    /// does not dereference null.
    /// </summary>
    [Parameter] public IncomeOptions Options { get; set; } = new(new olstVisorSATIngresos());
    [Parameter] public IncomeFilter Filter { get; set; } = new("", 0, "", null, null, null, null, 0);
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<IncomeFilter> Changed { get; set; }
    [Parameter] public EventCallback Consult { get; set; }

    /// <summary>
    /// Option lists for the multi-selects. They stay empty until OnParametersSet fills them from
    /// Options.
    /// </summary>
    private IReadOnlyList<string> uses = Array.Empty<string>();
    private IReadOnlyList<string> regimes = Array.Empty<string>();
    private IReadOnlyList<string> methods = Array.Empty<string>();
    private IReadOnlyList<string> forms = Array.Empty<string>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-filter-strip");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "icon-field");
        builder.AddContent(4, "Tipo de consulta");
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "aria-label", "Consulta de ingresos");
        builder.AddAttribute(7, "value", Filter.Direction);
        builder.AddAttribute(8, "disabled", Busy);
        // Year and Period reset to 0 because the years listed below come from Options.Years for
        // the chosen direction. A year picked earlier may not exist for the new direction.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Changed.InvokeAsync(Filter with { Direction = e.Value?.ToString() ?? string.Empty, Year = 0, Period = 0 })));
        builder.OpenElement(10, "option");
        builder.AddAttribute(11, "value");
        builder.AddContent(12, "Selecciona");
        builder.CloseElement();
        // These options have no value attribute, so under HTML rules the browser reports their
        // text, "Emitidos" or "Recibidos", as the selected value, and that text is stored in
        // Direction.
        builder.OpenElement(13, "option");
        builder.AddContent(14, "Emitidos");
        builder.CloseElement();
        builder.OpenElement(15, "option");
        builder.AddContent(16, "Recibidos");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "icon-field");
        builder.AddContent(20, "Ejercicio");
        builder.OpenElement(21, "select");
        builder.AddAttribute(22, "aria-label", "Ejercicio de ingresos");
        // A Year of 0 selects the "Selecciona" option, which is also the value a direction change
        // sets.
        builder.AddAttribute(23, "value", Filter.Year);
        builder.AddAttribute(24, "disabled", Busy);
        builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, YearChanged));
        builder.OpenElement(26, "option");
        builder.AddAttribute(27, "value", "0");
        builder.AddContent(28, "Selecciona");
        builder.CloseElement();
        foreach (var year in Options.Years(Filter.Direction))
        {
            builder.OpenElement(29, "option");
            builder.AddAttribute(30, "value", year);
            // Keyed by year so options stay matched when the list changes with the direction.
            // Years must be distinct within the list.
            builder.SetKey(year);
            builder.AddContent(31, year);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "label");
        builder.AddAttribute(34, "class", "icon-field");
        builder.AddContent(35, "Periodo");
        builder.OpenElement(36, "select");
        builder.AddAttribute(37, "aria-label", "Periodo de ingresos");
        // A Period of 0 means all periods; the values 1 to 12 are months.
        builder.AddAttribute(38, "value", Filter.Period);
        builder.AddAttribute(39, "disabled", Busy);
        builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PeriodChanged));
        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "0");
        builder.AddContent(43, "Todos los periodos");
        builder.CloseElement();
        for (var month = 1; month <= 12; month++)
        {
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", month);
            // Month 1 shows the es-MX name for January, and so on through 12.
            builder.AddContent(46, MonthName(month));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "icon-field");
        builder.AddContent(50, "RFC");
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "aria-label", "RFC de ingresos");
        builder.AddAttribute(53, "value", Filter.Rfc);
        builder.AddAttribute(54, "disabled", Busy);
        builder.AddAttribute(55, "placeholder", "Filtrar RFC…");
        // oninput fires on every keystroke, so the parent receives a new Filter for each character
        // typed.
        builder.AddAttribute(56, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Changed.InvokeAsync(Filter with { Rfc = e.Value?.ToString() ?? string.Empty })));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<IconMultiSelect>(58);
        builder.AddComponentParameter(59, "Label", "Método de pago");
        builder.AddComponentParameter(60, "Options", methods);
        // A null Methods list is shown as all methods selected. The same fallback applies to
        // Forms, Uses and Regimes below.
        builder.AddComponentParameter(61, "Selected", Filter.Methods ?? methods);
        builder.AddComponentParameter(62, "Disabled", Busy);
        builder.AddComponentParameter(63, "Changed", EventCallback.Factory.Create<IReadOnlyList<string>>(this,
            x => Changed.InvokeAsync(Filter with { Methods = x })));
        builder.CloseComponent();

        builder.OpenComponent<IconMultiSelect>(65);
        builder.AddComponentParameter(66, "Label", "Forma de pago");
        builder.AddComponentParameter(67, "Options", forms);
        builder.AddComponentParameter(68, "Selected", Filter.Forms ?? forms);
        builder.AddComponentParameter(69, "Disabled", Busy);
        builder.AddComponentParameter(70, "Changed", EventCallback.Factory.Create<IReadOnlyList<string>>(this,
            x => Changed.InvokeAsync(Filter with { Forms = x })));
        builder.CloseComponent();

        builder.OpenComponent<IconMultiSelect>(72);
        builder.AddComponentParameter(73, "Label", "Uso CFDI");
        builder.AddComponentParameter(74, "Options", uses);
        builder.AddComponentParameter(75, "Selected", Filter.Uses ?? uses);
        builder.AddComponentParameter(76, "Disabled", Busy);
        builder.AddComponentParameter(77, "Changed", EventCallback.Factory.Create<IReadOnlyList<string>>(this,
            x => Changed.InvokeAsync(Filter with { Uses = x })));
        builder.CloseComponent();

        builder.OpenComponent<IconMultiSelect>(79);
        builder.AddComponentParameter(80, "Label", "Régimen fiscal");
        builder.AddComponentParameter(81, "Options", regimes);
        builder.AddComponentParameter(82, "Selected", Filter.Regimes ?? regimes);
        builder.AddComponentParameter(83, "Disabled", Busy);
        builder.AddComponentParameter(84, "Changed", EventCallback.Factory.Create<IReadOnlyList<string>>(this,
            x => Changed.InvokeAsync(Filter with { Regimes = x })));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(86);
        // Consult stays disabled until a year is chosen. A period of 0 is enough to enable it.
        builder.AddComponentParameter(87, "Disabled", Busy || Filter.Year == 0);
        // Wraps the parent's Consult callback. The current Filter is not passed, so the parent
        // queries with the Filter it already holds.
        builder.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Consult));
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(90, "Consultar · F12")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Only the Filtro of each entry is kept, and Distinct drops repeats. For example, two
        // entries with the same Filtro give a single option.
        uses = Options.Uses.Select(x => x.Filtro).Distinct().ToArray();
        regimes = Options.Regimes.Select(x => x.Filtro).Distinct().ToArray();
        methods = Options.Methods.Select(x => x.Filtro).Distinct().ToArray();
        forms = Options.Forms.Select(x => x.Filtro).Distinct().ToArray();
    }

    private Task YearChanged(ChangeEventArgs e) =>
        int.TryParse(e.Value?.ToString(), out var year) ? Changed.InvokeAsync(Filter with { Year = year, Period = 0 }) : Task.CompletedTask;

    private Task PeriodChanged(ChangeEventArgs e) =>
        int.TryParse(e.Value?.ToString(), out var period) ? Changed.InvokeAsync(Filter with { Period = period }) : Task.CompletedTask;

    /// <summary>
    /// GetCultureInfo returns a cached read-only culture, so calling it for each option does not
    /// build a new culture each time.
    /// </summary>
    private static string MonthName(int month) => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);
}
