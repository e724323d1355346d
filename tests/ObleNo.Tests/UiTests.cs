/*
 * Renders ObleNo.UI components under bUnit in two set-ups. UiTests builds one container per test
 * in its constructor, and its API address is never answered. UiTestsOnStandIn fills a fresh
 * container per test from StandInFixture.Register and signs the session in. Licence-dependent
 * tests register their session before the container is first used, so SignIn runs ahead of any
 * resolve or render. Page tests drive selects and buttons through the DOM and poll with
 * WaitForAssertion, because loads finish asynchronously.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Files;
using ObleNo.Application.Notifications;
using ObleNo.Application.Workspace;
using ObleNo.Client;
using ObleNo.Platform.Windows;
using ObleNo.UI;
using ObleNo.UI.Components;
using ObleNo.UI.Layout;
using ObleNo.UI.Pages;

namespace ObleNo.Tests;

/// <summary>
/// ObleNo.UI pages and shell through bunit, with the services they inject registered as
/// App.xaml.cs registers them. No API answers these tests: the client points at a closed port.
/// </summary>
public sealed class UiTests : IAsyncDisposable
{
    /// <summary>
    /// One context per test instance, since xUnit builds a new instance for each test; DisposeAsync
    /// releases it.
    /// </summary>
    private readonly BunitContext context = new();

    public UiTests()
    {
        // Loose mode lets components call JavaScript without each call being set up; unplanned
        // calls return defaults instead of failing the render.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var services = context.Services;
        services.AddSingleton(new StartupPresentationOptions { UseVideo = false });
        services.AddScoped<WorkspaceState>();
        services.AddSingleton<ArtifactWorkspace>();
        services.AddSingleton<IArtifactFileActions, WindowsArtifactFileActions>();
        services.AddSingleton<DesktopAccessService>();
        services.AddSingleton<DesktopStartupService>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<IHardwareInfoService, WindowsHardwareInfoService>();
        services.AddSingleton<IAccessCredentialStore, WindowsAccessCredentialStore>();
        // The five-second timeout bounds how long a call to the unanswered address can keep a
        // component waiting.
        services.AddObleNoClient(new IconApiOptions { BaseUrl = "https://127.0.0.1:9/api/", TimeoutSeconds = 5 });
    }

    public ValueTask DisposeAsync() => context.DisposeAsync();

    /// <summary>
    /// Registers the session SessionTests.SignedIn returns for the licence, such as "Plus" or
    /// "Cloud"; it has to run before NavigationManager is resolved or anything renders.
    /// </summary>
    private void SignIn(string license) => context.Services.AddSingleton(SessionTests.SignedIn(license));

    [Fact]
    public void WorkspaceRouteView_shows_the_cloud_notice_instead_of_a_cloud_page_for_a_plus_licence()
    {
        SignIn("Plus");
        // Moves the current address to dash, the route the notice's Feature.Route is expected to
        // report.
        context.Services.GetRequiredService<NavigationManager>().NavigateTo("dash");

        var cut = context.Render<WorkspaceRouteView>(p => p.Add(x => x.RouteData, new RouteData(typeof(Dashboard), new Dictionary<string, object?>())));

        Assert.Equal("dash", cut.FindComponent<CloudFeatureNotice>().Instance.Feature.Route);
        Assert.False(cut.HasComponent<Dashboard>());
    }

    [Fact]
    public void Menu_lock_marks_follow_the_session_licence()
    {
        // Each licence gets its own BunitContext, because one container holds a single signed-in
        // session.
        string[] LockedRoutes(string license)
        {
            using var menu = new BunitContext();
            menu.Services.AddSingleton(SessionTests.SignedIn(license));
            var cut = menu.Render<IconDesktopMenu>();
            // Opens the menu whose trigger title is exactly Herramientas; Single throws unless
            // exactly one trigger has it.
            cut.FindAll("button.desktop-menu-trigger").Single(x => x.GetAttribute("title") == "Herramientas").Click();
            // Hrefs of the links marked menu-cloud-feature, sorted so the comparison does not
            // depend on menu order.
            return cut.FindAll("a.menu-cloud-feature").Select(x => x.GetAttribute("href")!).Order().ToArray();
        }

        // A Plus licence locks three routes; a Cloud licence locks none.
        Assert.Equal(["buscar", "herramientas/cierre-fiscal", "herramientas/lectura-xml"], LockedRoutes("Plus"));
        Assert.Empty(LockedRoutes("Cloud"));
    }

    [Fact]
    public void AppShell_keeps_a_signed_out_user_on_the_access_route()
    {
        // A DesktopSession built by the container and never signed in.
        context.Services.AddSingleton<DesktopSession>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("dash");

        var cut = context.Render<AppShell>();
        // With the video off, the splash shows its static form and finishes after 2.5 s.
        // The splash falls back to its static form off Windows and finishes after 2.5 s.
        cut.WaitForAssertion(() => Assert.EndsWith("/acceso", navigation.Uri), TimeSpan.FromSeconds(10));
        Assert.False(cut.HasComponent<WorkspaceRouteView>());
    }

    [Fact]
    public void MainLayout_shows_the_next_page_after_one_that_failed()
    {
        SignIn("Cloud");
        // The body renders FailingPage, whose OnInitialized throws, so the layout has to show its
        // own failure text instead of letting the exception end the render.
        var cut = context.Render<MainLayout>(p => p.Add(x => x.Body, b => { b.OpenComponent<FailingPage>(0); b.CloseComponent(); }));
        Assert.Contains("No se pudo mostrar esta pantalla", cut.Markup);

        // Rendering again with a plain text body checks that the earlier failure does not keep
        // blocking later pages.
        cut.Render(p => p.Add(x => x.Body, b => b.AddContent(0, "Página siguiente")));

        Assert.Contains("Página siguiente", cut.Markup);
    }

    private sealed class FailingPage : ComponentBase
    {
        protected override void OnInitialized() => throw new InvalidOperationException("Falla de prueba");
    }
}

/// <summary>
/// Pages against the vendor API stand-in and its data set (taxpayer AAA010101AAA, Cloud), with the
/// services joined as App.xaml.cs joins them.
/// </summary>
[Collection("StandIn")]
public sealed class UiTestsOnStandIn(StandInFixture standIn) : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, passed to Register and Dialogs; Dispose removes it if it
    /// was created.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "obleno-ui-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public async Task Income_page_shows_the_month_totals_its_service_returned()
    {
        // Reads the fixture's App and discards it so its getter runs before any service is
        // registered.
        _ = standIn.App;
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Adds every descriptor Register returns, with Dialogs rooted in the same folder.
        foreach (var service in StandInFixture.Register(root, new Dialogs(root))) context.Services.Add(service);
        StandInFixture.SignIn(context.Services.GetRequiredService<DesktopSession>());

        var cut = context.Render<Income>();
        // The filters take no edits while the page loads its years.
        cut.WaitForAssertion(() => Assert.False(cut.Find("select[aria-label='Consulta de ingresos']").HasAttribute("disabled")), TimeSpan.FromSeconds(10));
        // Chooses issued invoices for 2024; the Consultar button then starts the query.
        cut.Find("select[aria-label='Consulta de ingresos']").Change("Emitidos");
        cut.Find("select[aria-label='Ejercicio de ingresos']").Change("2024");
        cut.FindAll("button").Single(x => x.TextContent.StartsWith("Consultar")).Click();

        // Both sides format with "C2" under the same current culture, so the match holds whatever
        // currency format the machine uses; only January to April are compared.
        cut.WaitForAssertion(() => Assert.Equal(new[] { 11600m, 23200m, 5000m, 4640m }.Select(x => x.ToString("C2")),
            cut.FindAll("article.income-month div[data-total] dd").Take(4).Select(x => x.TextContent)), TimeSpan.FromSeconds(10));
        Assert.Equal("enero", cut.Find("article.income-month h2").TextContent);
    }

    [Fact]
    public async Task Ws_sat_page_lists_a_request_stored_with_the_pending_label_once()
    {
        _ = standIn.App;
        await using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        foreach (var service in StandInFixture.Register(root, new Dialogs(root))) context.Services.Add(service);
        // Signs in as BBB020202BBB so the two rows added below belong to the active taxpayer.
        StandInFixture.SignIn(context.Services.GetRequiredService<DesktopSession>(), rfc: "BBB020202BBB");
        // Locks the store's WsSat list while adding request 900 in state Pendientes and 901 in
        // Terminada.
        lock (standIn.Store.WsSat)
            standIn.Store.WsSat.AddRange([new() { Id = 900, RfcContribuyente = "BBB020202BBB", WsSatEstadoSolicitud = "Pendientes" },
                new() { Id = 901, RfcContribuyente = "BBB020202BBB", WsSatEstadoSolicitud = "Terminada" }]);

        var cut = context.Render<WsSat>();

        // Terminada showing up means the stored requests have loaded.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("option"), x => x.TextContent == "Terminada"), TimeSpan.FromSeconds(10));
        // The stored Pendientes label has to appear as one option, not twice.
        Assert.Single(cut.FindAll("option"), x => x.TextContent == "Pendientes");
    }
}
