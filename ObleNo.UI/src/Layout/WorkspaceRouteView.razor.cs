/*
 * Wraps every routed page in MainLayout and splits it into two kinds of content: catalog query
 * pages stay mounted as shown or hidden tab panels once opened, while any other page is rendered
 * fresh for the current URL. Parameter updates and session Changed events both run the same two
 * steps in order. SynchronizeContext first drops all tabs and bumps a generation counter when the
 * session identity changes or the session is not active. OpenCurrentQuery then adds a tab for the
 * current page if it qualifies. Tabs whose route maps to a cloud feature show a notice instead of
 * the page while the session lacks cloud privileges.
 */
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using ObleNo.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Layout;

/// <summary>
/// Renderiza consultas como pestañas permanentes dentro del workspace.
///
/// Blazor Router reemplaza el fragmento al cambiar de ruta y desmonta páginas
/// visuales con estado local. Por eso consultas de catálogos o SAT, cuya
/// ruta solo cambia un query param, se alojan en <see cref="MainLayout"/>:
/// cada visor conserva su estado hasta cerrar la pestaña o cambiar de
/// cuenta o contribuyente. Cerrar descarta el resultado.
/// </summary>
public class WorkspaceRouteView : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; init; } = null!;
    [Inject] private DesktopSession Session { get; init; } = null!;

    #pragma warning disable BL0007
    [Parameter, EditorRequired] public RouteData RouteData { get; set; } = null!;
    #pragma warning restore BL0007

    /// <summary>
    /// Returns null when the route has no feature or the session has cloud privileges. This runs on
    /// every render, so a privilege change takes effect on the next render without reopening the
    /// tab.
    /// </summary>
    private ObleNo.Application.Access.CloudFeature? BlockedFeature(string route)
    {
        var feature = ObleNo.Application.Access.LicenseAccessPolicy.FeatureForRoute(route);
        return feature is not null && !Session.HasCloudPrivileges ? feature : null;
    }

    /// <summary>
    /// Open tabs in opening order, at most one per page type. Each entry is an element of
    /// availableQueries.
    /// </summary>
    private readonly List<QueryTab> queries = [];
    /// <summary>
    /// Part of every panel key. Incrementing it makes the renderer treat every panel as new, which
    /// discards the state of tab pages and of the non-query page alike.
    /// </summary>
    private long generation;
    private IDictionary<string, object> parameters = new Dictionary<string, object>();
    /// <summary>
    /// Starts as the default tuple. Tuple equality compares each element, so a change in account,
    /// device, owner or taxpayer counts as a new context.
    /// </summary>
    private (string Account, string DeviceId, int OwnerId, int? TaxpayerId, string Rfc) identity;
    private bool disposed;

    /// <summary>
    /// Dashboard receives the raw query string, including its leading "?", only while it is the
    /// routed page; otherwise it receives "". A new dictionary is built on each render.
    /// </summary>
    private IDictionary<string, object> DashboardParameters => new Dictionary<string, object>
    {
        ["Selection"] = RouteData.PageType == typeof(Dashboard) ? new Uri(Navigation.Uri).Query : ""
    };

    private static bool IsQuery(Type type) =>
        availableQueries.Any(q => q.Type == type);

    /// <summary>
    /// Type must appear only once, because OpenCurrentQuery uses Single. Path serves both as the
    /// tab link and as the route for the cloud-feature check.
    /// </summary>
    private static readonly QueryTab[] availableQueries =
    [
        new(typeof(Diot), "DIOT", "impuestos/diot"),
        new(typeof(FiscalPreClose), "Control de cierre fiscal",
            "herramientas/cierre-fiscal"),
        new(typeof(UuidSearch), "Búsqueda rápida", "buscar"),
        new(typeof(CfdiStatus), "Estatus CFDI", "visores/estatus"),
        new(typeof(Duplicates), "Duplicados", "visores/duplicados"),
        new(typeof(Efos), "EFOS", "visores/efos"),
        new(typeof(Dashboard), "Dash", "dash"),
        new(typeof(RelatedDocuments), "Documentos relacionados", "integraciones/relacionados"),
        new(typeof(PpdIntegration), "Integración PPD", "integraciones/ppd"),
        new(typeof(PpdDocumentChain), "Cadena documental PPD", "integraciones/ppd-cadena"),
        new(typeof(Nonconforming), "CFDI no conformes", "integraciones/no-conformes"),
        new(typeof(Income), "Visor SAT · Ingreso", "visores/ingresos"),
        new(typeof(Expense), "Visor SAT · Egreso", "visores/egresos"),
        new(typeof(Payment), "Visor SAT · Pago", "visores/pagos"),
        new(typeof(Payroll), "Visor SAT · Nómina", "visores/nomina"),
        new(typeof(TransferredTaxes), "Impuestos · Traslados", "impuestos/traslados"),
        new(typeof(RetainedTaxes), "Impuestos · Retenciones", "impuestos/retenciones"),
        new(typeof(SatDownload), "Descarga XML SAT", "descargas/sat"),
        new(typeof(WsSat), "Descarga XML WS SAT", "descargas/ws-sat"),
        new(typeof(XmlReading), "Lectura XML", "herramientas/lectura-xml"),
        new(typeof(ReadSatMetadata), "Leer Metadata SAT", "herramientas/metadata-sat"),
        new(typeof(XmlSynchronization), "Sincronización XML",
            "herramientas/sincronizacion-xml"),
        new(typeof(XmlOrganizer), "Organizador XML",
            "herramientas/brarenor/organizador-xml"),
        new(typeof(GardabexReconciliation), "Conciliación Vtas/Conta/SAT",
            "herramientas/brarenor/conciliacion"),
        new(typeof(Notifications), "Notificaciones", "notificaciones"),
        new(typeof(Support), "Soporte", "soporte")
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The layout is applied here, so the tab strip and every page render as MainLayout's body.
        builder.OpenComponent<LayoutView>(0);
        builder.AddComponentParameter(1, nameof(LayoutView.Layout), typeof(MainLayout));
        builder.AddComponentParameter(2, nameof(LayoutView.ChildContent), (RenderFragment)RenderWorkspace);
        builder.CloseComponent();
    }

    private void RenderWorkspace(RenderTreeBuilder builder)
    {
        if (queries.Count > 0)
        {
            builder.OpenElement(3, "nav");
            builder.AddAttribute(4, "class", "workspace-tabs");
            builder.AddAttribute(5, "aria-label", "Consultas abiertas");
            foreach (var query in queries)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "workspace-tab");
                builder.AddAttribute(8, "data-active", query.Type == RouteData.PageType);
                // Keying by type keeps each tab element matched to its query when an earlier tab
                // is removed.
                builder.SetKey(query.Type);
                builder.OpenElement(9, "a");
                builder.AddAttribute(10, "href", query.Path);
                builder.AddContent(11, query.Title);
                builder.CloseElement();
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "title", "Cerrar consulta y descartar resultados");
                builder.AddAttribute(15, "aria-label", $"Cerrar {query.Title}");
                // The foreach variable is fresh on each iteration, so each button closes its own
                // tab.
                builder.AddAttribute(16, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseAsync(query)));
                builder.AddMarkupContent(17, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Every open tab panel is emitted on every render. Inactive panels are only hidden, not
        // removed, which keeps their component instances alive.
        foreach (var query in queries)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "workspace-view");
            builder.AddAttribute(20, "hidden", query.Type != RouteData.PageType);
            // The same page type keeps its instance across navigations until generation changes.
            builder.SetKey((generation, query.Type));
            var blocked = BlockedFeature(query.Path);
            if (blocked is not null)
            {
                builder.OpenComponent<CloudFeatureNotice>(21);
                builder.AddComponentParameter(22, "Feature", blocked);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<DynamicComponent>(23);
                builder.AddComponentParameter(24, nameof(DynamicComponent.Type), query.Type);
                // Only Dashboard gets parameters; other tab pages receive none, so they get no
                // route values.
                builder.AddComponentParameter(25, nameof(DynamicComponent.Parameters),
                    query.Type == typeof(Dashboard) ? DashboardParameters : null);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        // The key uses the full URI, so any URL change, even just the query string, remounts the
        // non-query page with fresh state.
        if (!IsQuery(RouteData.PageType))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "workspace-view");
            builder.SetKey((generation, Navigation.Uri));
            builder.OpenComponent<DynamicComponent>(28);
            builder.AddComponentParameter(29, nameof(DynamicComponent.Type), RouteData.PageType);
            builder.AddComponentParameter(30, nameof(DynamicComponent.Parameters), parameters);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    private void OpenCurrentQuery()
    {
        // No tabs open while the session is unauthenticated, closing or signing out. The duplicate
        // check keeps one tab per type.
        if (!Session.IsAuthenticated || Session.IsClosing || Session.IsSigningOut || !IsQuery(RouteData.PageType) ||
            queries.Any(q => q.Type == RouteData.PageType)) return;
        queries.Add(availableQueries.Single(q => q.Type == RouteData.PageType));
    }

    private void SynchronizeContext()
    {
        var current = (Session.Account, Session.DeviceId, Session.OwnerId,
                       Session.SelectedTaxpayer?.Id, Session.SelectedTaxpayer?.Rfc);
        // State survives only when the identity is unchanged and the session is active. Otherwise
        // every call clears, so repeated calls while signed out keep incrementing generation.
        if (identity == current && Session.IsAuthenticated && !Session.IsClosing && !Session.IsSigningOut) return;
        identity = current;
        queries.Clear();
        generation++;
    }

    private async Task CloseAsync(QueryTab query)
    {
        // Captured before removal, because afterwards the tab no longer exists to compare.
        bool wasActive = RouteData.PageType == query.Type;
        queries.Remove(query);
        // The component re-renders without the tab and yields once before navigating, so the
        // closed panel is gone before the route changes. Closing an inactive tab does not navigate
        // at all.
        await InvokeAsync(StateHasChanged);
        await Task.Yield();
        // An empty relative URI resolves to the base URI, which is the application root.
        if (wasActive) Navigation.NavigateTo(string.Empty);
    }

    protected override void OnInitialized() => Session.Changed += SessionChanged;

    protected override void OnParametersSet()
    {
        SynchronizeContext();
        // Route values are copied into a new dictionary that is handed to the non-query page.
        parameters = RouteData.RouteValues.ToDictionary(x => x.Key, x => x.Value);
        // Sync runs first so a context change clears the old tabs before the current page is added
        // back.
        OpenCurrentQuery();
    }

    /// <summary>
    /// The async void handler catches every exception and passes it to DispatchExceptionAsync.
    /// InvokeAsync runs the work on the renderer's context. The disposed check skips events that
    /// arrive after disposal.
    /// </summary>
    private async void SessionChanged()
    {
        try { await InvokeAsync(() =>
        {
            if (disposed) return;
            SynchronizeContext();
            OpenCurrentQuery();
            StateHasChanged();
        }); }
        catch (Exception ex) { if (!disposed) await DispatchExceptionAsync(ex); }
    }

    private sealed record QueryTab(Type Type, string Title, string Path);
    /// <summary>
    /// Sets the flag that SessionChanged checks, then unsubscribes from the session event.
    /// </summary>
    public void Dispose() { disposed = true; Session.Changed -= SessionChanged; }
}
