/*
 * Lists the WS SAT download requests for the session's selected taxpayer, filters them by year,
 * month and status, and lets the user create a request, refresh or download a single request, and
 * save, run or cancel the automation coordinator's configuration. Service.LoadAsync fills the rows
 * field, and Years, Statuses, Filtered and Kpis are recomputed from rows on every access, so each
 * render reflects the latest load and filter choice. Every operation runs inside RunAsync and
 * takes its cancellation token from NewToken, which cancels the previous operation's source, so
 * only the newest token is live. The markup is built by hand in BuildRenderTree and its helpers,
 * and AutomationChanged re-renders the page whenever the coordinator raises Changed until Dispose
 * unsubscribes.
 */
using System.Globalization;
using System.Threading;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/descargas/ws-sat")]
public class WsSat : WorkflowComponent
{
    /// <summary>
    /// Filtered does not compare this value with a row's stored status text; it selects rows whose
    /// IsPending flag is set.
    /// </summary>
    private const string PendingStatus = "Pendientes";
    /// <summary>
    /// This is the CSS isolation scope attribute. Every element this page builds carries it, either
    /// as an attribute or written inline in markup, so that the page's scoped styles apply.
    /// </summary>
    private const string Scope = "b-ivjj8i672c";

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;
    [Inject]
    private Application.Access.DesktopSession Session { get; set; } = null!;
    /// <summary>
    /// The page subscribes to this coordinator's Changed event for re-rendering, and its IsRunning
    /// flag feeds OperationBusy.
    /// </summary>
    [Inject]
    private Application.Downloads.WsSatAutomationCoordinator Automation { get; set; } = null!;
    [Inject]
    private WsSatService Service { get; set; } = null!;

    /// <summary>
    /// Each load replaces this list as a whole instead of editing it in place, and every derived
    /// view reads from it.
    /// </summary>
    private IReadOnlyList<WsSatRequestRow> rows = [];
    /// <summary>
    /// This is the row shown in the detail drawer, and null keeps the drawer closed. After Process
    /// it is pointed at the reloaded row with the same Id.
    /// </summary>
    private WsSatRequestRow? selected;
    /// <summary>
    /// This is the linked source for the most recent page operation. The page owns it: NewToken
    /// cancels and disposes it before replacing it, and Dispose does the same.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// True while the new-request drawer is open.
    /// </summary>
    private bool creating;
    /// <summary>
    /// OpenNew resets this, so each new form starts from the defaults in NewDraft.
    /// </summary>
    private WsSatNewRequest draft = NewDraft();
    /// <summary>
    /// The default is PendingStatus, as is the fallback used in ChangeStatus.
    /// </summary>
    private string status = PendingStatus;
    /// <summary>
    /// A value of 0 means no year filter, and month uses the same rule. Unparsable select values
    /// map to 0.
    /// </summary>
    private int year;
    private int month;

    /// <summary>
    /// This disables controls while either a page operation or an automation run is active. The
    /// page's own Cancel button still depends only on Busy.
    /// </summary>
    private bool OperationBusy => Busy || Automation.IsRunning;
    /// <summary>
    /// Years come from Date(row), and any year of 2000 or earlier is not offered. Newest comes
    /// first, so rows from 2023 and 2024 give [2024, 2023].
    /// </summary>
    private IReadOnlyList<int> Years => [.. rows
        .Select(Date)
        .Where(x => x.Year > 2000)
        .Select(x => x.Year)
        .Distinct()
        .OrderByDescending(x => x)];
    /// <summary>
    /// "Pendientes" always comes first because it is a virtual filter (see Filtered), not a stored
    /// status. If a row also carries that exact text as its status, it is not listed a second time.
    /// </summary>
    private IReadOnlyList<string> Statuses => [PendingStatus, .. rows
        .Select(x => x.WsSatEstadoSolicitud)
        .Where(x => !string.IsNullOrWhiteSpace(x) && x != PendingStatus)
        .Distinct()
        .Order()];
    private IReadOnlyList<WsSatRequestRow> Filtered => [.. rows
        .Where(x => year == 0 || Date(x).Year == year)
        .Where(x => month == 0 || Date(x).Month == month)
        .Where(x => status == PendingStatus ? x.IsPending : status == "Todos" || x.WsSatEstadoSolicitud == status)];
    /// <summary>
    /// The counts come from Filtered, so they follow the current filters. Filtered is a computed
    /// property and is evaluated again on each of these four lines.
    /// </summary>
    private IReadOnlyList<DashboardKpi> Kpis =>
    [
        new("Solicitudes visibles", Filtered.Count, "N0", "primary"),
        new("Pendientes de seguimiento", Filtered.Count(x => x.CanRefresh), "N0", "warning"),
        new("Listas para descargar", Filtered.Count(x => x.CanDownload), "N0", "success"),
        new("CFDI disponibles", Filtered.Sum(x => x.NumeroCFDIs), "N0", "income")
    ];

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before StartAsync means changes raised during start-up already trigger a
        // re-render.
        Automation.Changed += AutomationChanged;
        await Automation.StartAsync(Lifetime.Token);
        // With no selected taxpayer, rows stays empty and the page shows its empty state.
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    private CancellationToken NewToken()
    {
        // Cancelling before disposing stops any operation still holding the old token, so two
        // loads cannot overwrite rows out of order.
        request?.Cancel();
        request?.Dispose();
        // Linking to Lifetime.Token also cancels the operation when the page's lifetime ends.
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// F12, the refresh button and start-up all load through this method.
    /// </summary>
    private Task Load() => RunAsync(async () => rows = await Service.LoadAsync(NewToken()));

    private void OpenNew()
    {
        // This clears the previous message so it does not appear in the drawer's own feedback
        // area.
        Notice = null;
        draft = NewDraft();
        creating = true;
    }
    private void CloseNew() => creating = false;
    private void ShowDetail(WsSatRequestRow value) => selected = value;
    private void CloseDetail() => selected = null;
    /// <summary>
    /// Cancel only signals the token. The source itself is disposed later, by the next NewToken
    /// call or by Dispose. The notice is set whether or not anything was running.
    /// </summary>
    private void Cancel()
    {
        request?.Cancel();
        Notice = "Operación cancelada.";
    }
    private void ChangeYear(ChangeEventArgs e) =>
        year = int.TryParse(e.Value?.ToString(), out var value) ? value : 0;
    private void ChangeMonth(ChangeEventArgs e) =>
        month = int.TryParse(e.Value?.ToString(), out var value) ? value : 0;
    private void ChangeStatus(ChangeEventArgs e) =>
        status = e.Value?.ToString() ?? PendingStatus;

    /// <summary>
    /// Each NewToken call cancels the previous source. The second call below therefore cancels the
    /// source used by CreateManualAsync only after that call has finished. If creation throws, the
    /// remaining lines are skipped and the drawer stays open.
    /// </summary>
    private Task Create(WsSatNewRequest value) => RunAsync(async () =>
    {
        await Automation.CreateManualAsync(value, NewToken());
        rows = await Service.LoadAsync(NewToken());
        creating = false;
        Notice = "La solicitud WS SAT fue creada correctamente.";
    });

    private Task Process(WsSatRequestRow value) => RunAsync(async () =>
    {
        // CanDownload is captured before processing because processing can change the request's
        // state. The notice reports the action that was actually taken: a download, or a status
        // refresh.
        var couldDownload = value.CanDownload;
        await Automation.ProcessManualAsync(value, NewToken());
        rows = await Service.LoadAsync(NewToken());
        // Selecting again by Id makes the open detail drawer show the reloaded data. If the
        // request is no longer listed, selected becomes null and the drawer closes.
        selected = rows.FirstOrDefault(x => x.Id == value.Id);
        Notice = couldDownload
            ? "La descarga y lectura de paquetes concluyó."
            : "El estado de la solicitud fue actualizado.";
    });

    private Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "F12") return Load();
        // Escape closes the innermost layer first: the new-request drawer, then the detail drawer.
        // Only when neither is open does it navigate to the app's base address.
        if (e.Key == "Escape")
        {
            if (creating) CloseNew();
            else if (selected is not null) CloseDetail();
            else Navigation.NavigateTo(string.Empty);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The default window covers all of today, from 00:00:00 to 23:59:59. The remaining values are
    /// passed by position to the WsSatNewRequest constructor.
    /// </summary>
    private static WsSatNewRequest NewDraft() => new(
        "Emitidos", DateTime.Today, TimeSpan.Zero, DateTime.Today,
        new TimeSpan(23, 59, 59), string.Empty, "Todos", "Todos", "CFDI");
    /// <summary>
    /// FechaSolicitud is parsed with the current culture. When it cannot be parsed, FechaInicial is
    /// used, so every row still gets a date for the year and month filters.
    /// </summary>
    private static DateTime Date(WsSatRequestRow row) =>
        DateTime.TryParse(row.FechaSolicitud, out var value) ? value : row.FechaInicial;
    /// <summary>
    /// Month names come from the es-MX culture, so 1 renders as "enero". The value must be in the
    /// range 1 to 12.
    /// </summary>
    private static string MonthName(int value) =>
        new CultureInfo("es-MX").DateTimeFormat.GetMonthName(value);
    /// <summary>
    /// Blank or whitespace values show the "Sin dato" placeholder in the detail list.
    /// </summary>
    private static string Empty(string value) =>
        string.IsNullOrWhiteSpace(value) ? "Sin dato" : value;

    private Task SaveAutomation(CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaWsSAT value)
        => RunAsync(async () =>
        {
            await Automation.SaveAsync(value, NewToken());
            Notice = "Configuración WS SAT guardada para este equipo y contribuyente.";
        });

    /// <summary>
    /// Save and run share one token, so cancelling stops both steps. The reload then takes a fresh
    /// token, and the notice shows the coordinator's snapshot message from after the run.
    /// </summary>
    private Task RunAutomation(CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaWsSAT value)
        => RunAsync(async () =>
        {
            var token = NewToken();
            await Automation.SaveAsync(value, token);
            await Automation.RunNowAsync(token);
            rows = await Service.LoadAsync(NewToken());
            Notice = Automation.Snapshot.Message;
        });

    private Task CancelAutomation()
    {
        // This cancels only the coordinator's active run. The page's request token is left
        // untouched.
        Automation.CancelActive();
        Notice = "Cancelación WS SAT solicitada.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// async void is needed to match the event signature. InvokeAsync moves the re-render onto the
    /// renderer's context in case Changed is raised elsewhere. DispatchExceptionAsync routes
    /// failures into the component's error handling instead of leaving them unobserved.
    /// </summary>
    private async void AutomationChanged()
    {
        try { await InvokeAsync(StateHasChanged); }
        catch (Exception exception) { await DispatchExceptionAsync(exception); }
    }

    public override void Dispose()
    {
        // Unsubscribing first stops the coordinator from calling back into this component once it
        // is torn down.
        Automation.Changed -= AutomationChanged;
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Sequence numbers are fixed constants that Blazor uses to diff renders. Each source position
    /// must keep its number, and the drawers use 119 onward and 136 onward so they never collide
    /// with content numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ws-sat-view");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        // A name-only attribute adds the scope marker without a value.
        builder.AddAttribute(4, Scope);
        builder.OpenComponent<IconPage>(5);
        builder.AddComponentParameter(6, "Title", "Descarga XML WS SAT");
        builder.AddComponentParameter(7, "Description", "Crea solicitudes, consulta su avance y descarga los paquetes autorizados por el SAT.");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(9);
            // SessionGate wraps all of the page content built by BuildContent.
            page.AddAttribute(10, "ChildContent", (RenderFragment)BuildContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Both drawers are rendered as siblings after the main element, each depending on its own
        // state field, so both can be present at the same time.
        if (creating)
        {
            builder.OpenComponent<IconDrawer>(119);
            builder.AddComponentParameter(120, "Title", "Nueva solicitud WS SAT");
            builder.AddComponentParameter(121, "Closed", EventCallback.Factory.Create(this, CloseNew));
            builder.AddAttribute(122, "ChildContent", (RenderFragment)BuildNewRequest);
            builder.CloseComponent();
        }

        // Copying selected into a local lets the lambda capture the row as it was at render time,
        // not the field, which may change later.
        var current = selected;
        if (current is not null)
        {
            builder.OpenComponent<IconDrawer>(136);
            builder.AddComponentParameter(137, "Title", "Detalle de solicitud WS SAT");
            builder.AddComponentParameter(138, "Closed", EventCallback.Factory.Create(this, CloseDetail));
            builder.AddAttribute(139, "ChildContent", (RenderFragment)(drawer => BuildDetail(drawer, current)));
            builder.CloseComponent();
        }
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // The order of parts is feedback, then the automation panel when a configuration exists,
        // then filters, KPIs, and finally either the empty state or the grid.
        builder.OpenComponent<WorkflowFeedback>(11);
        builder.AddComponentParameter(12, "Error", Error);
        builder.AddComponentParameter(13, "Notice", Notice);
        builder.AddComponentParameter(14, "Busy", Busy);
        builder.CloseComponent();

        if (Automation.Configuration is not null)
        {
            builder.OpenComponent<WsSatAutomationPanel>(15);
            builder.AddComponentParameter(16, "Configuration", Automation.Configuration);
            builder.AddComponentParameter(17, "Snapshot", Automation.Snapshot);
            builder.AddComponentParameter(18, "Busy", OperationBusy);
            builder.AddComponentParameter(19, "SaveConfiguration",
                EventCallback.Factory.Create<CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaWsSAT>(this, SaveAutomation));
            builder.AddComponentParameter(20, "RunRequested",
                EventCallback.Factory.Create<CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaWsSAT>(this, RunAutomation));
            builder.AddComponentParameter(21, "CancelRequested", EventCallback.Factory.Create(this, CancelAutomation));
            builder.CloseComponent();
        }

        BuildFilters(builder);

        // This condition uses rows, not Filtered. When filters hide every row, the KPIs show zeros
        // next to the empty state.
        if (rows.Count > 0)
        {
            builder.OpenComponent<DashboardKpis>(97);
            builder.AddComponentParameter(98, "Items", Kpis);
            builder.CloseComponent();
        }

        // The empty state is suppressed while Busy, so it does not flash during a load. The return
        // skips the grid.
        if (!Busy && Filtered.Count == 0)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "grid-empty ws-sat-empty");
            builder.AddAttribute(101, Scope);
            builder.OpenComponent<IconGlyph>(102);
            builder.AddComponentParameter(103, "Name", "cloud");
            builder.CloseComponent();
            builder.AddMarkupContent(104, $"<h2 {Scope}>Sin solicitudes para mostrar</h2>");
            builder.AddMarkupContent(105, $"<p {Scope}>Ajusta los filtros o crea una nueva solicitud WS SAT.</p>");
            builder.OpenComponent<IconButton>(106);
            builder.AddComponentParameter(107, "Variant", "primary");
            builder.AddComponentParameter(108, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
            builder.AddAttribute(109, "ChildContent", (RenderFragment)(button => button.AddContent(110, "Crear solicitud")));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(111, "section");
        builder.AddAttribute(112, "class", "ws-request-grid-list");
        builder.AddAttribute(113, Scope);
        foreach (var row in Filtered)
        {
            builder.OpenComponent<WsSatRequestCard>(114);
            builder.AddComponentParameter(115, "Request", row);
            builder.AddComponentParameter(116, "Busy", OperationBusy);
            builder.AddComponentParameter(117, "Process", EventCallback.Factory.Create<WsSatRequestRow>(this, Process));
            builder.AddComponentParameter(118, "Detail", EventCallback.Factory.Create<WsSatRequestRow>(this, ShowDetail));
            // Keying by Id keeps each card component attached to its row when filtering changes
            // the list.
            builder.SetKey(row.Id);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "dashboard-filter-strip ws-sat-filters");
        builder.AddAttribute(24, Scope);

        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "icon-field");
        builder.AddAttribute(27, Scope);
        builder.AddContent(28, "Ejercicio");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "value", year);
        builder.AddAttribute(31, "disabled", OperationBusy);
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeYear));
        builder.AddAttribute(33, Scope);
        builder.OpenElement(34, "option");
        builder.AddAttribute(35, "value", "0");
        builder.AddAttribute(36, Scope);
        builder.AddContent(37, "Todos");
        builder.CloseElement();
        foreach (var value in Years)
        {
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", value);
            builder.AddAttribute(40, Scope);
            // Keys let the option list change when reloaded rows add or remove years.
            builder.SetKey(value);
            builder.AddContent(41, value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n        ");

        builder.OpenElement(43, "label");
        builder.AddAttribute(44, "class", "icon-field");
        builder.AddAttribute(45, Scope);
        builder.AddMarkupContent(46, "Período");
        builder.OpenElement(47, "select");
        builder.AddAttribute(48, "value", month);
        builder.AddAttribute(49, "disabled", OperationBusy);
        builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeMonth));
        builder.AddAttribute(51, Scope);
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value", "0");
        builder.AddAttribute(54, Scope);
        builder.AddContent(55, "Todos");
        builder.CloseElement();
        for (var value = 1; value <= 12; value++)
        {
            builder.OpenElement(56, "option");
            builder.AddAttribute(57, "value", value);
            builder.AddAttribute(58, Scope);
            builder.SetKey(value);
            builder.AddContent(59, MonthName(value));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n        ");

        builder.OpenElement(61, "label");
        builder.AddAttribute(62, "class", "icon-field");
        builder.AddAttribute(63, Scope);
        builder.AddContent(64, "Estado");
        builder.OpenElement(65, "select");
        builder.AddAttribute(66, "value", status);
        builder.AddAttribute(67, "disabled", OperationBusy);
        builder.AddAttribute(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeStatus));
        builder.AddAttribute(69, Scope);
        builder.OpenElement(70, "option");
        builder.AddAttribute(71, Scope);
        builder.AddContent(72, "Todos");
        builder.CloseElement();
        foreach (var value in Statuses)
        {
            builder.OpenElement(73, "option");
            builder.AddAttribute(74, Scope);
            builder.SetKey(value);
            builder.AddContent(75, value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n        ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "ws-sat-filter-actions");
        builder.AddAttribute(79, Scope);
        builder.OpenComponent<IconButton>(80);
        builder.AddComponentParameter(81, "Disabled", OperationBusy);
        builder.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddAttribute(83, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(84, "Actualizar solicitudes · F12")));
        builder.CloseComponent();
        builder.AddMarkupContent(85, "\n            ");
        builder.OpenComponent<IconButton>(86);
        builder.AddComponentParameter(87, "Variant", "primary");
        builder.AddComponentParameter(88, "Disabled", OperationBusy);
        builder.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNew));
        builder.AddAttribute(90, "ChildContent", (RenderFragment)(button => button.AddContent(91, "Nueva solicitud")));
        builder.CloseComponent();
        // The cancel button appears only for page operations. Automation runs are cancelled from
        // the automation panel instead.
        if (Busy)
        {
            builder.OpenComponent<IconButton>(92);
            builder.AddComponentParameter(93, "Variant", "danger");
            builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(95, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(96, "Cancelar operación")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildNewRequest(RenderTreeBuilder builder)
    {
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "ws-sat-drawer-feedback");
        builder.AddAttribute(125, Scope);
        // The drawer has its own feedback component so errors and notices from Create are visible
        // while the drawer covers the page.
        builder.OpenComponent<WorkflowFeedback>(126);
        builder.AddComponentParameter(127, "Error", Error);
        builder.AddComponentParameter(128, "Notice", Notice);
        builder.AddComponentParameter(129, "Busy", Busy);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n        ");
        builder.OpenComponent<WsSatRequestForm>(131);
        builder.AddComponentParameter(132, "Value", draft);
        builder.AddComponentParameter(133, "Busy", OperationBusy);
        builder.AddComponentParameter(134, "Accepted", EventCallback.Factory.Create<WsSatNewRequest>(this, Create));
        builder.AddComponentParameter(135, "Cancelled", EventCallback.Factory.Create(this, CloseNew));
        builder.CloseComponent();
    }

    private void BuildDetail(RenderTreeBuilder builder, WsSatRequestRow current)
    {
        builder.OpenElement(140, "article");
        builder.AddAttribute(141, "class", "icon-card ws-request-detail");
        // The request's status text is exposed on the article as a data-status attribute.
        builder.AddAttribute(142, "data-status", current.WsSatEstadoSolicitud);
        builder.AddAttribute(143, Scope);

        builder.OpenElement(144, "header");
        builder.AddAttribute(145, Scope);
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, Scope);
        builder.AddMarkupContent(148, $"<small {Scope}>ESTADO</small>");
        builder.OpenElement(149, "h2");
        builder.AddAttribute(150, Scope);
        builder.AddContent(151, current.WsSatEstadoSolicitud);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<IconBadge>(152);
        builder.AddAttribute(153, "ChildContent", (RenderFragment)(badge =>
        {
            badge.AddContent(154, current.NumeroCFDIs.ToString("N0"));
            badge.AddContent(155, " CFDI");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(156, "\n            ");

        builder.OpenElement(157, "dl");
        builder.AddAttribute(158, Scope);
        // Each AddItem call uses one outer sequence number, and its inner numbers live in a
        // region. That is why the outer numbers can skip ahead freely between calls.
        AddItem(builder, 159, "Id de solicitud", current.IdSolicitud);
        AddItem(builder, 165, "Dirección", current.Direction);
        AddItem(builder, 172, "RFC emisor", Empty(current.RfcEmisor));
        AddItem(builder, 179, "RFC receptor", Empty(current.RfcReceptor));
        AddItem(builder, 186, "Fecha inicial", $"{current.FechaInicial.ToString("dd/MM/yyyy")} {current.TiempoInicial}");
        AddItem(builder, 195, "Fecha final", $"{current.FechaFinal.ToString("dd/MM/yyyy")} {current.TiempoFinal}");
        AddItem(builder, 204, "Tipo de consulta", current.TipoDeConsulta);
        AddItem(builder, 211, "Paquetes descargados", current.NPaquetesDescargados);
        AddItem(builder, 218, "Código SAT", Empty(current.WsSatCodigoEstadoSolicitud));
        AddItem(builder, 225, "Mensaje", Empty(current.Mensaje));
        builder.CloseElement();
        builder.AddMarkupContent(232, "\n            ");

        builder.OpenElement(233, "footer");
        builder.AddAttribute(234, Scope);
        // Both buttons call Process. The notice set afterwards tells the two outcomes apart using
        // CanDownload as it was before processing.
        if (current.CanRefresh)
        {
            builder.OpenComponent<IconButton>(235);
            builder.AddComponentParameter(236, "Disabled", OperationBusy);
            builder.AddComponentParameter(237, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Process(current)));
            builder.AddAttribute(238, "ChildContent", (RenderFragment)(button => button.AddContent(239, "Actualizar estatus")));
            builder.CloseComponent();
        }
        if (current.CanDownload)
        {
            builder.OpenComponent<IconButton>(240);
            builder.AddComponentParameter(241, "Variant", "primary");
            builder.AddComponentParameter(242, "Disabled", OperationBusy);
            builder.AddComponentParameter(243, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Process(current)));
            builder.AddAttribute(244, "ChildContent", (RenderFragment)(button => button.AddContent(245, "Descargar paquetes")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence space starting at 0, so it can be called many
    /// times without clashing. The label is written into raw markup, while the value, which may be
    /// null, goes through AddContent.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "\n                ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<dt {Scope}>{label}</dt>");
        builder.OpenElement(4, "dd");
        builder.AddAttribute(5, Scope);
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
