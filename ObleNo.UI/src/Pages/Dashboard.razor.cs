/*
 * Page served at /dash that shows the selected taxpayer's fiscal panorama for one year, split into
 * six tabbed sections, plus a comparison between two periods. Load fetches the parameter rows,
 * builds the list of years and the last period of each year, then queries the current year.
 * Consult queries again for the chosen year. ComparePeriods fills any missing years into the
 * annualResults cache before projecting the comparison. Every query runs inside RunAsync and uses
 * the token from NewRequest, whose latest source is cancelled by Cancel or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/dash")]
public class Dashboard : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private DashboardService Service { get; set; } = null!;
    [Inject] private DesktopSession Session { get; set; } = null!;
    /// <summary>
    /// Must equal one of the sections labels exactly. BuildRenderTree compares against these
    /// strings to hide panels, and ComparePeriods sets this field to "Comparativo".
    /// </summary>
    private string activeSection = "Estatus";
    /// <summary>
    /// Tab buttons render in this order. Each label is also the key that BuildRenderTree compares
    /// to decide which panel is hidden, so renaming a label means renaming it in both places.
    /// </summary>
    private static readonly string[] sections = ["Estatus", "Ingresos y gastos", "Impuestos", "EFOS", "Riesgos", "Comparativo"];
    /// <summary>
    /// Only a value that starts with "?seleccion=" is counted. OnParametersSetAsync treats any
    /// other value as empty.
    /// </summary>
    [Parameter] public string Selection { get; set; } = "";
    /// <summary>
    /// The last accepted selection. A different non-empty selection makes OnParametersSetAsync
    /// reload.
    /// </summary>
    private string lastSelection = "";
    /// <summary>
    /// Rows returned by ParametersAsync. Their Ejercicio and Periodo values feed years, MaxPeriod
    /// and the income Period, and the whole list is passed back to every QueryAsync call.
    /// </summary>
    private IReadOnlyList<CalnoTia.Objetos.Dash.oDashP> parameters = [];
    /// <summary>
    /// Distinct and newest first. After Load it always contains the current year.
    /// </summary>
    private IReadOnlyList<int> years = [];
    /// <summary>
    /// Maps each entry of years to its MaxPeriod, a value from 1 to 12.
    /// </summary>
    private IReadOnlyDictionary<int, int> availablePeriods = new Dictionary<int, int>();
    /// <summary>
    /// Holds one query result per year, written by Load, Consult and ComparePeriods. Only Load
    /// clears it, so comparing reuses years that were already queried.
    /// </summary>
    private readonly Dictionary<int, CalnoTia.Objetos.Dash.lstVisorDashR> annualResults = [];
    /// <summary>
    /// Zero means no year is chosen. It matches the placeholder option "0" and disables Consultar.
    /// </summary>
    private int year;
    private CalnoTia.Objetos.Dash.lstVisorDashR? result;
    /// <summary>
    /// Placeholder until InitializeComparison replaces it after the first successful query.
    /// </summary>
    private DashboardPeriodSelection comparisonSelection = new(0, 1, 0, 1);
    private DashboardPeriodComparisonView? comparison;
    /// <summary>
    /// Source behind the most recent request, linked to Lifetime.Token by NewRequest.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Set once the first load with a taxpayer has started, so later parameter sets reload only on
    /// a new selection.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Lays out a wrapper div with a keyboard handler, then the page and session gate, then
    /// feedback, then the query card with the year select and buttons. The six section panels
    /// follow only while result is set; otherwise an empty-state hint shows when not busy.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Key presses anywhere inside the wrapper reach HandleKey, so F12 triggers Consult from
        // any focused control within the page.
        __builder.AddAttribute(1, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, HandleKey));
        __builder.OpenComponent<ObleNo.UI.Components.IconPage>(2);
        __builder.AddComponentParameter(3, "Title", "Dash · Panorama fiscal");
        __builder.AddComponentParameter(4, "Description", "Estatus, ingresos, gastos, impuestos y riesgos del contribuyente.");
        __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<ObleNo.UI.Components.SessionGate>(6);
            __builder2.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<ObleNo.UI.Components.WorkflowFeedback>(8);
                __builder3.AddComponentParameter(9, "Error", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Error));
                __builder3.AddComponentParameter(10, "Notice", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Notice));
                __builder3.AddComponentParameter(11, "Busy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(12, "\r\n    ");
                __builder3.OpenComponent<ObleNo.UI.Components.IconCard>(13);
                __builder3.AddComponentParameter(14, "Class", "dashboard-query-card");
                __builder3.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenElement(16, "div");
                    __builder4.AddAttribute(17, "class", "dashboard-query-layout");
                    __builder4.OpenElement(18, "div");
                    __builder4.AddAttribute(19, "class", "dashboard-query-copy");
                    __builder4.OpenElement(20, "span");
                    __builder4.AddAttribute(21, "class", "dashboard-query-icon");
                    __builder4.OpenComponent<ObleNo.UI.Components.IconGlyph>(22);
                    __builder4.AddComponentParameter(23, "Name", "chart");
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(24, "\r\n                ");
                    __builder4.AddMarkupContent(25, "<div><strong>Parámetros del panorama fiscal</strong><small>Selecciona el ejercicio que deseas analizar.</small></div>");
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(26, "\r\n            ");
                    __builder4.OpenElement(27, "label");
                    __builder4.AddAttribute(28, "class", "icon-field dashboard-year-field");
                    __builder4.AddMarkupContent(29, "Ejercicio\r\n                ");
                    __builder4.OpenElement(30, "select");
                    // The value is bound one way only. Changes go through ChangeYear, so year
                    // updates only when not busy and the value parses.
                    __builder4.AddAttribute(31, "value", year);
                    __builder4.AddAttribute(32, "disabled", Busy);
                    __builder4.AddAttribute(33, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ChangeYear));
                    __builder4.OpenElement(34, "option");
                    __builder4.AddAttribute(35, "value", "0");
                    __builder4.AddContent(36, "Selecciona un ejercicio");
                    __builder4.CloseElement();
                    foreach (var item in years)
                    {
                        __builder4.OpenElement(37, "option");
                        __builder4.AddAttribute(38, "value", item);
                        __builder4.AddContent(39, item);
                        __builder4.CloseElement();
                    }
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(40, "\r\n            ");
                    __builder4.OpenElement(41, "div");
                    __builder4.AddAttribute(42, "class", "dashboard-query-actions");
                    __builder4.OpenComponent<ObleNo.UI.Components.IconButton>(43);
                    __builder4.AddComponentParameter(44, "Variant", "primary");
                    // Consultar is disabled while busy or while the placeholder year 0 is
                    // selected.
                    __builder4.AddComponentParameter(45, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy || year == 0));
                    __builder4.AddComponentParameter(46, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Consult)));
                    __builder4.AddAttribute(47, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.AddContent(48, "Consultar");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(49, "\r\n                ");
                    __builder4.OpenComponent<ObleNo.UI.Components.IconButton>(50);
                    __builder4.AddComponentParameter(51, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy));
                    __builder4.AddComponentParameter(52, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Load)));
                    __builder4.AddAttribute(53, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.AddContent(54, "Actualizar ejercicios");
                    }
                    ));
                    __builder4.CloseComponent();
                    // Cancelar exists only while Busy and calls Cancel on the current request.
                    if (Busy)
                    {
                        __builder4.OpenComponent<ObleNo.UI.Components.IconButton>(55);
                        __builder4.AddComponentParameter(56, "Variant", "danger");
                        __builder4.AddComponentParameter(57, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel)));
                        __builder4.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                            __builder5.AddContent(59, "Cancelar");
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    __builder4.CloseElement();
                    __builder4.CloseElement();
                }
                ));
                __builder3.CloseComponent();
                // Captures result once so every panel in this pass reads the same object.
                if (result is { } consulted)
                {
                    __builder3.OpenElement(60, "div");
                    __builder3.AddAttribute(61, "class", "dashboard-sections");
                    __builder3.OpenElement(62, "nav");
                    __builder3.AddAttribute(63, "class", "workspace-tabs dashboard-nav");
                    __builder3.AddAttribute(64, "aria-label", "Secciones de Dash");
                    foreach (var section in sections)
                    {
                        __builder3.OpenElement(65, "button");
                        __builder3.AddAttribute(66, "type", "button");
                        // The active tab gets the primary class and aria-current="page". A null
                        // value leaves the aria-current attribute off the other tabs.
                        __builder3.AddAttribute(67, "class", "icon-button " + (activeSection == section ? "primary" : "secondary"));
                        __builder3.AddAttribute(68, "aria-current", activeSection == section ? "page" : null);
                        // Each foreach iteration has its own section variable, so each button's
                        // lambda sets its own label.
                        __builder3.AddAttribute(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { activeSection = section; }));
                        __builder3.OpenComponent<ObleNo.UI.Components.IconGlyph>(70);
                        // EFOS gets the users icon, Riesgos the layers icon, and every other tab
                        // the chart icon.
                        __builder3.AddComponentParameter(71, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(section == "EFOS" ? "users" : section == "Riesgos" ? "layers" : "chart"));
                        __builder3.CloseComponent();
                        __builder3.AddContent(72, section);
                        __builder3.CloseElement();
                    }
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(73, "\r\n        ");
                    __builder3.OpenElement(74, "div");
                    // All six panels stay in the tree and are only hidden, so switching tabs keeps
                    // the child components and their state instead of recreating them.
                    __builder3.AddAttribute(75, "hidden", activeSection != "Estatus");
                    __builder3.OpenComponent<ObleNo.UI.Components.DashboardStatus>(76);
                    __builder3.AddComponentParameter(77, "Rows", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<CalnoTia.Objetos.Dash.oDashREstatus>>(consulted.estatus));
                    __builder3.AddComponentParameter(78, "Year", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(year));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.OpenElement(79, "div");
                    __builder3.AddAttribute(80, "hidden", activeSection != "Ingresos y gastos");
                    __builder3.OpenComponent<ObleNo.UI.Components.DashboardIncome>(81);
                    __builder3.AddComponentParameter(82, "Rows", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<CalnoTia.Objetos.Dash.oDashRIngresosGastos>>(consulted.ingresosGastos));
                    __builder3.AddComponentParameter(83, "Year", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(year));
                    // Uses the Periodo of the first parameter row for the year, not the maximum
                    // that MaxPeriod takes. Rows with Periodo 9 then 11 give 9. With no row for
                    // the year, the current month is used.
                    __builder3.AddComponentParameter(84, "Period", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(parameters.FirstOrDefault(x => x.Ejercicio == year)?.Periodo ?? DateTime.Now.Month));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.OpenElement(85, "div");
                    __builder3.AddAttribute(86, "hidden", activeSection != "Impuestos");
                    __builder3.OpenComponent<ObleNo.UI.Components.DashboardTaxes>(87);
                    __builder3.AddComponentParameter(88, "Rows", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<CalnoTia.Objetos.Dash.oDashRDistribucionFiscal>>(consulted.impuestos));
                    __builder3.AddComponentParameter(89, "Year", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(year));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.OpenElement(90, "div");
                    __builder3.AddAttribute(91, "hidden", activeSection != "EFOS");
                    __builder3.OpenComponent<ObleNo.UI.Components.DashboardEfos>(92);
                    __builder3.AddComponentParameter(93, "Rows", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<CalnoTia.Objetos.Dash.oDashREFOS>>(consulted.efos));
                    __builder3.AddComponentParameter(94, "Year", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(year));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.OpenElement(95, "div");
                    __builder3.AddAttribute(96, "hidden", activeSection != "Riesgos");
                    __builder3.OpenComponent<ObleNo.UI.Components.DashboardRisks>(97);
                    __builder3.AddComponentParameter(98, "Rows", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<CalnoTia.Objetos.Dash.oDashRRiesgosFiscales>>(consulted.riesgosFiscales));
                    __builder3.AddComponentParameter(99, "Year", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(year));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.OpenElement(100, "div");
                    __builder3.AddAttribute(101, "hidden", activeSection != "Comparativo");
                    __builder3.OpenComponent<ObleNo.UI.Components.DashboardPeriodComparison>(102);
                    // The comparison panel gets the current selection, the projected view (null
                    // until the first comparison), the years and periods to choose from, and
                    // OnCompare wired to ComparePeriods.
                    __builder3.AddComponentParameter(103, "Selection", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DashboardPeriodSelection>(comparisonSelection));
                    __builder3.AddComponentParameter(104, "View", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DashboardPeriodComparisonView?>(comparison));
                    __builder3.AddComponentParameter(105, "Years", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<int>>(years));
                    __builder3.AddComponentParameter(106, "AvailablePeriods", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyDictionary<int, int>>(availablePeriods));
                    __builder3.AddComponentParameter(107, "Busy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy));
                    __builder3.AddComponentParameter(108, "OnCompare", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<DashboardPeriodSelection>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DashboardPeriodSelection>(this, ComparePeriods)));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                else if (!Busy)
                {
                    // Shown only when there is no result and nothing is running.
                    __builder3.AddMarkupContent(109, "<p class=\"grid-empty\">Selecciona un ejercicio disponible para consultar Dash.</p>");
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// F12 calls Consult directly, so it does not pass through the Disabled flag that the Consultar
    /// button uses.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e.Key == "F12" ? Consult() : Task.CompletedTask;

    /// <summary>
    /// Runs on every parameter set. It loads the first time a taxpayer is selected, or when a new
    /// non-empty "?seleccion=" value arrives. Repeating the same selection, or an empty one after
    /// the first load, does nothing. With no taxpayer, initialized stays false, so a later
    /// parameter set tries again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var selection = Selection.StartsWith("?seleccion=", StringComparison.Ordinal) ? Selection : "";
        if ((!initialized || (selection.Length > 0 && selection != lastSelection)) && Session.SelectedTaxpayer is not null)
        {
            // Both fields are set before awaiting, so a parameter set that arrives during Load
            // does not start a second load for the same selection.
            initialized = true;
            lastSelection = selection;
            await Load();
        }
    }

    /// <summary>
    /// Disposes the previous source without cancelling it and creates a new one linked to
    /// Lifetime.Token. The returned token therefore stops on Cancel, on Dispose or when the
    /// component lifetime ends.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// Resets every result and the year list first, so the page shows no stale sections while the
    /// parameters load.
    /// </summary>
    private Task Load() => RunAsync(async () =>
    {
        result = null;
        comparison = null;
        annualResults.Clear();
        years = [];
        year = 0;

        var token = NewRequest();
        parameters = await Service.ParametersAsync(token);
        // Takes each Ejercicio value, adds the current year, removes duplicates and sorts newest
        // first. With rows for Y-2, Y-1, Y-1 and current year Y, the list is [Y, Y-1, Y-2].
        years = parameters.Select(x => x.Ejercicio).Append(DateTime.Now.Year).Distinct().OrderDescending().ToArray();
        // Each year maps to its last usable period through MaxPeriod.
        availablePeriods = years.ToDictionary(x => x, MaxPeriod);

        // Starts on the current year, which the Append above guarantees is in years.
        year = DateTime.Now.Year;
        if (year > 0)
        {
            // Reads the token from the request field that was set by the NewRequest call above.
            result = await Service.QueryAsync(year, parameters, request!.Token);
            // Caching the year lets a later comparison that involves it skip a query.
            annualResults[year] = result;
            InitializeComparison();
        }
        else
            Notice = "No hay ejercicios disponibles para Dash.";
    });

    private async Task ChangeYear(ChangeEventArgs e)
    {
        // Ignored while a request runs or when the option value is not an integer.
        if (Busy || !int.TryParse(e.Value?.ToString(), out var value)) return;
        year = value;
        await Consult();
    }

    /// <summary>
    /// Clears result and comparison first, so the sections disappear while the query runs. The new
    /// result overwrites the cached entry for the year and resets the comparison defaults.
    /// </summary>
    private Task Consult() => RunAsync(async () =>
    {
        result = null;
        comparison = null;
        result = await Service.QueryAsync(year, parameters, NewRequest());
        annualResults[year] = result;
        InitializeComparison();
    });

    /// <summary>
    /// Takes the highest Periodo among rows for the year. With no rows it uses the current month
    /// for the current year and 12 for any other year, then clamps to 1..12. Rows with Periodo 3
    /// and 14 give 12.
    /// </summary>
    private int MaxPeriod(int value) =>
        Math.Clamp(parameters.Where(x => x.Ejercicio == value).Select(x => x.Periodo).DefaultIfEmpty(value == DateTime.Now.Year ? DateTime.Now.Month : 12).Max(), 1, 12);

    /// <summary>
    /// The base is the chosen year at its last period, compared against the period before it in the
    /// same year. When the base period is 1, the nearest earlier year at its last period is used
    /// instead. With no earlier year, the comparison uses the next period of the same year, capped
    /// at 12. For base (Y,1) and Y-1 ending at 12, the pair is (Y,1) against (Y-1,12).
    /// </summary>
    private void InitializeComparison()
    {
        var basePeriod = MaxPeriod(year);
        var comparedYear = year;
        var comparedPeriod = basePeriod - 1;
        if (comparedPeriod < 1)
        {
            // Because years is sorted newest first, this finds the nearest earlier year. It
            // returns 0 when there is none.
            comparedYear = years.FirstOrDefault(x => x < year);
            if (comparedYear > 0)
                comparedPeriod = MaxPeriod(comparedYear);
            else
            {
                comparedYear = year;
                comparedPeriod = Math.Min(12, basePeriod + 1);
            }
        }
        comparisonSelection = new DashboardPeriodSelection(year, basePeriod, comparedYear, comparedPeriod);
    }

    private Task ComparePeriods(DashboardPeriodSelection selection) => RunAsync(async () =>
    {
        // Years must be positive and periods between 1 and 12. These checks throw before any query
        // runs.
        if (selection.BaseYear <= 0 || selection.ComparedYear <= 0 || selection.BasePeriod is < 1 or > 12 ||
            selection.ComparedPeriod is < 1 or > 12)
            throw new WorkflowException("Selecciona períodos válidos para el comparativo.");
        if (selection.BaseYear == selection.ComparedYear && selection.BasePeriod == selection.ComparedPeriod)
            throw new WorkflowException("Selecciona dos períodos distintos.");

        var token = NewRequest();
        // Distinct means a comparison within one year queries it at most once. Years already
        // cached are skipped.
        var missing = new[] { selection.BaseYear, selection.ComparedYear }.Distinct()
            .Where(x => !annualResults.ContainsKey(x)).ToArray();
        // Missing years are queried concurrently with one shared token. If any query fails, the
        // await throws before the loop, so nothing from this batch is cached.
        var queried = await Task.WhenAll(missing.Select(async value =>
            (value, await Service.QueryAsync(value, parameters, token))));
        foreach (var (value, annual) in queried)
            annualResults[value] = annual;

        // The selection is stored only after the data is fetched, so a failed comparison keeps the
        // previous selection.
        comparisonSelection = selection;
        comparison = DashboardProjection.ComparePeriods(
            annualResults[selection.BaseYear], annualResults[selection.ComparedYear], selection);
        // Switches to the comparison tab so the new result is visible.
        activeSection = "Comparativo";
    });

    /// <summary>
    /// Cancels the latest request. The source itself stays until the next NewRequest or Dispose.
    /// </summary>
    private void Cancel() => request?.Cancel();
    /// <summary>
    /// Cancels before disposing so a pending query stops, then lets the base component dispose.
    /// </summary>
    public override void Dispose() { request?.Cancel(); request?.Dispose(); base.Dispose(); }
}
