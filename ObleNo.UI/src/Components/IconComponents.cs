/*
 * Blazor components that build their markup directly through RenderTreeBuilder calls. Two filter
 * strips, one for PPD and one for payroll, never change their own Filter. Each control raises
 * Changed with a modified copy made by `with`, so the parent must pass the new record back as
 * Filter before the selects show the choice. A KPI wrapper and a payroll month card pass data or a
 * month number up to the parent. A PDF preview waits for its first render, then hands the iframe
 * reference and the file bytes to PdfPreviewInterop, and disposes that interop when the component
 * goes away.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ObleNo.Application.Cfdi;
namespace ObleNo.UI.Components;

/// <summary>
/// Controlled filter strip. The parent owns the current PpdFilter, and every edit comes back
/// through Changed as a new record. If the parent ignores Changed, the next render puts the old
/// values back in the controls.
/// </summary>
public class PpdFilters : ComponentBase
{
    [Parameter] public PpdFilter Filter { get; set; } = new("", 0, "");
    [Parameter] public PpdOptions Options { get; set; } = new(new());
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<PpdFilter> Changed { get; set; }
    [Parameter] public EventCallback Consult { get; set; }
    /// <summary>
    /// Cached option lists for the two multi-selects, rebuilt on every parameter set from Options.
    /// They are used both as the available options and as the default selection when the filter
    /// holds no explicit list.
    /// </summary>
    private IReadOnlyList<string> uses = [];
    private IReadOnlyList<string> regimes = [];
    protected override void OnParametersSet()
    {
        // Distinct collapses repeated Filtro values: two entries whose Filtro is the same string
        // produce a single option.
        uses = Options.Uses.Select(x => x.Filtro).Distinct().ToArray();
        regimes = Options.Regimes.Select(x => x.Filtro).Distinct().ToArray();
    }
    /// <summary>
    /// Sequence numbers are fixed per source position and rise through the method, and Blazor's
    /// diffing matches frames by them. The loops below reuse the same numbers on each iteration,
    /// which is the expected pattern.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dashboard-filter-strip");
        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "class", "icon-field");
        __builder.AddContent(4, "Tipo de consulta");
        __builder.OpenElement(5, "select");
        __builder.AddAttribute(6, "aria-label", "Consulta PPD");
        __builder.AddAttribute(7, "value", Filter.Direction);
        __builder.AddAttribute(8, "disabled", Busy);
        // Changing direction also resets Year and Period to 0. The year list comes from
        // Options.Years(Filter.Direction), so a year picked for one direction may not exist for
        // the other. Year 0 also disables the Consult button until a new year is chosen.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(9, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) =>
            {
                return Changed.InvokeAsync(Filter with
                {
                    Direction = e.Value?.ToString() ?? string.Empty,
                    Year = 0,
                    Period = 0
                });
        }));
        __builder.OpenElement(10, "option");
        // The placeholder option gets a value attribute with no text, so an empty Direction
        // selects it. The two options after it have no value attribute, so their text ("Emitidos"
        // or "Recibidos") becomes the Direction string sent through Changed.
        __builder.AddAttribute(11, "value");
        __builder.AddContent(12, "Selecciona");
        __builder.CloseElement();
        __builder.OpenElement(13, "option");
        __builder.AddContent(14, "Emitidos");
        __builder.CloseElement();
        __builder.OpenElement(15, "option");
        __builder.AddContent(16, "Recibidos");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.OpenElement(18, "label");
        __builder.AddAttribute(19, "class", "icon-field");
        __builder.AddContent(20, "Ejercicio");
        __builder.OpenElement(21, "select");
        __builder.AddAttribute(22, "aria-label", "Ejercicio PPD");
        // Year 0 matches the "Selecciona" option's value "0", so an unset year shows the
        // placeholder.
        __builder.AddAttribute(23, "value", Filter.Year);
        __builder.AddAttribute(24, "disabled", Busy);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(25, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, YearChanged));
        __builder.OpenElement(26, "option");
        __builder.AddAttribute(27, "value", "0");
        __builder.AddContent(28, "Selecciona");
        __builder.CloseElement();
        // Each year option is keyed by its number. When the direction changes and the list is
        // rebuilt, existing options are matched by year rather than by position.
        foreach (int num in Options.Years(Filter.Direction))
        {
            __builder.OpenElement(29, "option");
            __builder.AddAttribute(30, "value", num);
            __builder.SetKey(num);
            __builder.AddContent(31, num);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\n    ");
        __builder.OpenElement(33, "label");
        __builder.AddAttribute(34, "class", "icon-field");
        __builder.AddContent(35, "Periodo");
        __builder.OpenElement(36, "select");
        __builder.AddAttribute(37, "aria-label", "Periodo PPD");
        __builder.AddAttribute(38, "value", Filter.Period);
        __builder.AddAttribute(39, "disabled", Busy);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(40, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, PeriodChanged));
        __builder.OpenElement(41, "option");
        __builder.AddAttribute(42, "value", "0");
        __builder.AddContent(43, "Todo el ejercicio");
        __builder.CloseElement();
        for (int m = 1; m <= 12; ++m)
        {
            __builder.OpenElement(44, "option");
            __builder.AddAttribute(45, "value", m);
            __builder.AddContent(46, MonthName(m));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n    ");
        __builder.OpenElement(48, "label");
        __builder.AddAttribute(49, "class", "icon-field");
        __builder.AddContent(50, "RFC");
        __builder.OpenElement(51, "input");
        __builder.AddAttribute(52, "aria-label", "RFC PPD");
        __builder.AddAttribute(53, "value", Filter.Rfc);
        __builder.AddAttribute(54, "disabled", Busy);
        __builder.AddAttribute(55, "placeholder", "Filtrar RFC…");
        // oninput fires on every keystroke, so Changed is raised once per character typed. The
        // text is passed as typed, with no trimming or case change.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(56, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) =>
            {
                return Changed.InvokeAsync(Filter with
                {
                    Rfc = e.Value?.ToString() ?? string.Empty
                });
        }));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(57, "\n    ");
        __builder.OpenComponent<IconMultiSelect>(58);
        __builder.AddComponentParameter(59, "Label", "Uso CFDI");
        __builder.AddComponentParameter(60, "Options", this.uses);
        // A null Filter.Uses means nothing has been chosen yet, so every distinct use shows as
        // selected. Once the user changes the selection, the list is stored as is. An empty list
        // is not null, so it stays empty instead of falling back to all uses.
        __builder.AddComponentParameter(61, "Selected", (Filter.Uses ?? this.uses));
        __builder.AddComponentParameter(62, "Disabled", Busy);
        __builder.AddComponentParameter(63, "Changed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.IReadOnlyList<string>>(this, (System.Func<System.Collections.Generic.IReadOnlyList<string>, System.Threading.Tasks.Task>)((IReadOnlyList<string> x) =>
            {
                return Changed.InvokeAsync(Filter with
        {
            Uses = x
        });
        })));
        __builder.CloseComponent();
        __builder.AddMarkupContent(64, "\n    ");
        __builder.OpenComponent<IconMultiSelect>(65);
        __builder.AddComponentParameter(66, "Label", "Régimen fiscal");
        __builder.AddComponentParameter(67, "Options", this.regimes);
        // Same rule as the uses list: a null Regimes shows every regime as selected.
        __builder.AddComponentParameter(68, "Selected", Filter.Regimes ?? regimes);
        __builder.AddComponentParameter(69, "Disabled", Busy);
        __builder.AddComponentParameter(70, "Changed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.IReadOnlyList<string>>(this, (System.Func<System.Collections.Generic.IReadOnlyList<string>, System.Threading.Tasks.Task>)((IReadOnlyList<string> x) =>
            {
                return Changed.InvokeAsync(Filter with
        {
            Regimes = x
        });
        })));
        __builder.CloseComponent();
        __builder.AddMarkupContent(71, "\n    ");
        __builder.OpenComponent<IconButton>(72);
        // Consult needs a year. With Busy false, Year 0 disables the button, while Period 0 (whole
        // year) is still allowed.
        __builder.AddComponentParameter(73, "Disabled", (Busy || Filter.Year == 0));
        // The parent's Consult callback is wrapped so it can serve as the button's click handler.
        // The mouse event data is not forwarded.
        __builder.AddComponentParameter(74, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Consult));
        __builder.AddAttribute(75, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(76, "Consultar · F12");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// Text that does not parse as an integer is ignored, and Changed is not raised. The
    /// placeholder's "0" does parse, which clears the year and disables Consult again. Period goes
    /// back to 0 because months chosen for the old year no longer apply.
    /// </summary>
    private Task YearChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out int y))
            return Task.CompletedTask;
        return Changed.InvokeAsync(Filter with
        {
            Year = y,
            Period = 0
        });
    }
    /// <summary>
    /// Only Period changes; Year and the other fields are kept. For example, picking "3" sends
    /// Period = 3 with the current year.
    /// </summary>
    private Task PeriodChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out int p))
            return Task.CompletedTask;
        return Changed.InvokeAsync(Filter with
        {
            Period = p
        });
    }
    /// <summary>
    /// The es-MX month names come back lowercase, so the first letter is upper-cased: 1 gives
    /// "enero", then "Enero". The callers only pass 1 to 12, so the name is never empty and
    /// value[0] is safe.
    /// </summary>
    private static string MonthName(int month) { string value = System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month); return char.ToUpperInvariant(value[0]) + value[1..]; }
}

/// <summary>
/// Thin wrapper that hands Items unchanged to DashboardKpis.
/// </summary>
public class PpdChainKpis : ComponentBase
{
    [Parameter] public IReadOnlyList<DashboardKpi> Items { get; set; } = [];
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DashboardKpis>(0);
        __builder.AddComponentParameter(1, "Items", Items);
        __builder.CloseComponent();
    }
}

/// <summary>
/// Same controlled pattern as PpdFilters, but with only direction, year and period. Options is used
/// only to list the years for the chosen direction.
/// </summary>
public class PayrollFilters : ComponentBase
{
    [Parameter] public PayrollFilter Filter { get; set; } = new("", 0, 0);
    [Parameter] public PayrollOptions Options { get; set; } = new(new());
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<PayrollFilter> Changed { get; set; }
    [Parameter] public EventCallback Consult { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dashboard-filter-strip");
        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "class", "icon-field");
        __builder.AddContent(4, "Tipo de consulta");
        __builder.OpenElement(5, "select");
        __builder.AddAttribute(6, "aria-label", "Consulta de nómina");
        __builder.AddAttribute(7, "value", Filter.Direction);
        __builder.AddAttribute(8, "disabled", Busy);
        // Same reset as the PPD strip: a new direction clears Year and Period, because the year
        // list depends on direction.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(9, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) =>
            {
                return Changed.InvokeAsync(Filter with
                {
                    Direction = e.Value?.ToString() ?? string.Empty,
                    Year = 0,
                    Period = 0
                });
        }));
        __builder.OpenElement(10, "option");
        __builder.AddAttribute(11, "value");
        __builder.AddContent(12, "Selecciona");
        __builder.CloseElement();
        __builder.OpenElement(13, "option");
        __builder.AddContent(14, "Emitidos");
        __builder.CloseElement();
        __builder.OpenElement(15, "option");
        __builder.AddContent(16, "Recibidos");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.OpenElement(18, "label");
        __builder.AddAttribute(19, "class", "icon-field");
        __builder.AddContent(20, "Ejercicio de pago");
        __builder.OpenElement(21, "select");
        __builder.AddAttribute(22, "aria-label", "Ejercicio de nómina");
        __builder.AddAttribute(23, "value", Filter.Year);
        __builder.AddAttribute(24, "disabled", Busy);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(25, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, YearChanged));
        __builder.OpenElement(26, "option");
        __builder.AddAttribute(27, "value", "0");
        __builder.AddContent(28, "Selecciona");
        __builder.CloseElement();
        // Year options are keyed by number, so rebuilding the list after a direction change
        // matches options by year.
        foreach (int num in Options.Years(Filter.Direction))
        {
            __builder.OpenElement(29, "option");
            __builder.AddAttribute(30, "value", num);
            __builder.SetKey(num);
            __builder.AddContent(31, num);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\n    ");
        __builder.OpenElement(33, "label");
        __builder.AddAttribute(34, "class", "icon-field");
        __builder.AddContent(35, "Periodo de pago");
        __builder.OpenElement(36, "select");
        __builder.AddAttribute(37, "aria-label", "Periodo de nómina");
        __builder.AddAttribute(38, "value", Filter.Period);
        __builder.AddAttribute(39, "disabled", Busy);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(40, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, PeriodChanged));
        __builder.OpenElement(41, "option");
        __builder.AddAttribute(42, "value", "0");
        __builder.AddContent(43, "Todo el ejercicio");
        __builder.CloseElement();
        for (int m = 1; m <= 12; ++m)
        {
            __builder.OpenElement(44, "option");
            __builder.AddAttribute(45, "value", m);
            __builder.AddContent(46, MonthName(m));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n    ");
        __builder.OpenComponent<IconButton>(48);
        // With Busy false, the button stays disabled until a payment year other than 0 is
        // selected.
        __builder.AddComponentParameter(49, "Disabled", (Busy || Filter.Year == 0));
        __builder.AddComponentParameter(50, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Consult));
        __builder.AddAttribute(51, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(52, "Consultar · F12");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// Unparseable input is ignored. A successful parse also resets Period to 0, since the month
    /// choice belonged to the previous year.
    /// </summary>
    private Task YearChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out int y))
            return Task.CompletedTask;
        return Changed.InvokeAsync(Filter with
        {
            Year = y,
            Period = 0
        });
    }
    /// <summary>
    /// Updates only the period; 0 means the whole payment year.
    /// </summary>
    private Task PeriodChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out int p))
            return Task.CompletedTask;
        return Changed.InvokeAsync(Filter with
        {
            Period = p
        });
    }
    /// <summary>
    /// Capitalises the es-MX month name for display, for example 12 gives "diciembre", then
    /// "Diciembre".
    /// </summary>
    private static string MonthName(int month) { string value = System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month); return char.ToUpperInvariant(value[0]) + value[1..]; }
}

/// <summary>
/// Card for one payment month. Each of its three buttons reports only Month.Number to the parent,
/// which decides what to open or export.
/// </summary>
public class PayrollMonthCard : ComponentBase
{
    /// <summary>
    /// The default! value means the component expects the parent to always supply Month. Rendering
    /// without it fails on the first access.
    /// </summary>
    [Parameter, EditorRequired] public PayrollMonth Month { get; set; } = default!;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<int> Detail { get; set; }
    [Parameter] public EventCallback<int> Breakdown { get; set; }
    [Parameter] public EventCallback<int> Analytical { get; set; }
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "article");
        __builder.AddAttribute(1, "class", "icon-card income-month payroll-month");
        __builder.OpenElement(2, "header");
        __builder.OpenElement(3, "div");
        __builder.OpenElement(4, "small");
        __builder.AddMarkupContent(5, "MES DE PAGO · ");
        // The month number is zero-padded to two digits, for example 3 shows as "03".
        __builder.AddContent(6, Month.Number.ToString("00"));
        __builder.CloseElement();
        __builder.OpenElement(7, "h2");
        __builder.AddContent(8, Month.Name);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "payroll-receipts");
        // The receipt count is formatted with the current culture's group separator and no
        // decimals, for example 1234 shows as "1,234" under en-US.
        __builder.AddContent(11, Month.Receipts.ToString("N0"));
        __builder.AddContent(12, " recibos");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n    ");
        __builder.OpenElement(14, "dl");
        __builder.AddAttribute(15, "class", "income-figures");
        foreach (FiscalAmountLine line in Month.Figures)
        {
            __builder.OpenElement(16, "div");
            // Rows are keyed by CampoOriginal, so each line in Figures must have a distinct
            // CampoOriginal. Blazor rejects duplicate keys among siblings.
            __builder.SetKey(line.CampoOriginal);
            __builder.OpenElement(17, "dt");
            __builder.AddContent(18, line.Concepto);
            __builder.CloseElement();
            __builder.OpenElement(19, "dd");
            __builder.AddAttribute(20, "class", GridValuePresentation.Css(line.CampoOriginal, line.Importe));
            // The amount uses the current culture's currency format with two decimals.
            __builder.AddContent(21, line.Importe.ToString("C2"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n    ");
        __builder.OpenElement(23, "footer");
        __builder.OpenComponent<IconButton>(24);
        __builder.AddComponentParameter(25, "Disabled", Busy);
        __builder.AddComponentParameter(26, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                () => Detail.InvokeAsync(Month.Number)));
        __builder.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(28, "Ver integración");
        }));
        __builder.CloseComponent();
        __builder.OpenComponent<IconButton>(29);
        __builder.AddComponentParameter(30, "Disabled", Busy);
        __builder.AddComponentParameter(31, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                () => Breakdown.InvokeAsync(Month.Number)));
        __builder.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(33, "Desglose de nómina");
        }));
        __builder.CloseComponent();
        __builder.OpenComponent<IconButton>(34);
        // Export is also disabled for a month with zero receipts, while detail and breakdown stay
        // available.
        __builder.AddComponentParameter(35, "Disabled", (Busy || Month.Receipts == 0));
        __builder.AddComponentParameter(36, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                () => Analytical.InvokeAsync(Month.Number)));
        __builder.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.AddMarkupContent(38, "Exportar analítica");
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

/// <summary>
/// Shows a PDF inside an iframe through JS interop. The bytes in Contents are sent only once, after
/// the first render, so later changes to Contents do not reach the frame.
/// </summary>
public class PdfPreview : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter, EditorRequired] public byte[] Contents { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Filled in by the element capture during rendering. It only refers to a real DOM element
    /// after rendering, which is why the interop call happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference frame;
    private PdfPreviewInterop? interop;
    /// <summary>
    /// When set, an alert paragraph is rendered above the iframe.
    /// </summary>
    private string? error;
    /// <summary>
    /// Set by DisposeAsync, so a failure that arrives after teardown does not try to update a
    /// component that no longer exists.
    /// </summary>
    private bool disposed;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (error != null)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "role", "alert");
            __builder.AddContent(2, error);
            __builder.CloseElement();
        }
        __builder.OpenElement(3, "iframe");
        __builder.AddAttribute(4, "class", "artifact-pdf");
        __builder.AddAttribute(5, "title", "Vista previa PDF");
        __builder.AddElementReferenceCapture(6, (Microsoft.AspNetCore.Components.ElementReference __value) =>
        {
            frame = __value;
        });
        __builder.CloseElement();
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The interop is created and the PDF is shown only once, on the first render. Later
        // renders leave the frame alone.
        if (!firstRender) return;
        try
        {
            interop = new PdfPreviewInterop(JS);
            await interop.ShowAsync(frame, Contents);
        }
        catch (JSException)
        {
            // The interop call may fail while the component is already being disposed. In that
            // case the error is dropped instead of triggering a re-render.
            if (!disposed)
            {
                error = "No se pudo cargar la vista PDF. Puedes abrir el archivo con la aplicación predeterminada.";
                // OnAfterRenderAsync does not re-render on its own, so StateHasChanged is needed
                // to show the alert. The iframe keeps sequence 3 and is preserved, with the
                // message added before it. Only JSException is caught; any other exception is not
                // handled here.
                StateHasChanged();
            }
        }
    }
    /// <summary>
    /// The flag is set before awaiting the interop's disposal, so a ShowAsync failure that finishes
    /// meanwhile sees it. interop is null if the first render never ran, and then there is nothing
    /// to dispose.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        disposed = true;
        if (interop != null) await interop.DisposeAsync();
    }
}
