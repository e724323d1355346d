using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application;
using ObleNo.Application.Access;
using ObleNo.Application.Taxpayers;
using ObleNo.Application.Workspace;
using ObleNo.UI.Components;
using ObleNo.UI.Pages;
using StandIn.Api;

namespace ObleNo.Tests;

/// <summary>
/// The access jobs (sign-in, sign-out, home, taxpayers, manual, theme) and the desktop start through the services and pages
/// joined as App.xaml.cs joins them, behind the licence stand-in that refuses every Licencias/ route.
/// </summary>
[Collection("StandIn")]
public sealed class AccessJobsTests(StandInFixture standIn) : IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit builds a new instance for every test, so every test gets its own folder and nothing
    /// written there leaks between tests.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("obleno-access-").FullName;
    private Dialogs dialogs = null!;
    private ServiceProvider provider = null!;

    public Task InitializeAsync()
    {
        // The property is read only for its effect and the value is discarded. It runs before the
        // provider is built, so whatever the fixture sets up behind App exists first.
        _ = standIn.App;
        dialogs = new Dialogs(root);
        // Register yields service descriptors. The same list is fed to the bUnit container in
        // Pages, and Build turns it into a provider here.
        provider = StandInFixture.Build(StandInFixture.Register(root, dialogs));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed before the recursive delete, so the folder is removed only
        // after the services built on it are gone.
        await provider.DisposeAsync();
        Directory.Delete(root, true);
    }

    private T Get<T>() where T : notnull => provider.GetRequiredService<T>();

    /// <summary>
    /// This is a separate container from the provider field, so a session signed in here is not the
    /// one Get&lt;DesktopSession&gt;() returns. Loose JS interop lets components call JavaScript
    /// without each call being set up in advance.
    /// </summary>
    private BunitContext Pages()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        foreach (var service in StandInFixture.Register(root, dialogs)) context.Services.Add(service);
        return context;
    }

    [Fact]
    public async Task sign_in_is_refused_by_the_licence_and_offers_the_demo()
    {
        var access = Get<DesktopAccessService>();

        // With no linked user, initialisation fails and leaves the stage at Demo; the message only
        // has to start with the given sentence.
        var start = await access.InitializeAsync(None);
        Assert.Equal((false, AccessStage.Demo), (start.Success, access.Stage));
        Assert.StartsWith("Este equipo no tiene un usuario vinculado.", start.Message);

        // A blank user name is rejected with a WorkflowException.
        var empty = await Assert.ThrowsAsync<WorkflowException>(() => access.LoginAsync(" ", "secreta", None));
        Assert.Equal("Necesitas capturar tu usuario.", empty.Message);

        var login = await access.LoginAsync("usuario", "secreta", None);
        Assert.Equal((false, Licencias.Refusal, AccessStage.Demo), (login.Success, login.Message, access.Stage));
        Assert.Equal("usuario", access.Enrollment.Account);
        Assert.False(Get<DesktopSession>().IsAuthenticated);
    }

    [Fact]
    public async Task sign_out_clears_the_session_even_when_the_licence_refuses()
    {
        var session = StandInFixture.SignIn(Get<DesktopSession>());
        var changed = 0;
        // Counting Changed proves the sign-out raises exactly one change, even though the licence
        // side refuses.
        session.Changed += () => changed++;

        await Get<DesktopAccessService>().LogoutAsync(None);

        Assert.Equal((false, 1, null), (session.IsAuthenticated, changed, session.SelectedTaxpayer));
        // The refusal comes back as Exito 0 without an exception, so no notice is left for the page.
        Assert.Null(Get<DesktopAccessService>().TakeSignOutNotice());
    }

    [Fact]
    public async Task home_shows_the_selected_taxpayer()
    {
        await using var context = Pages();
        // Passing rfc chooses which catalogue taxpayer is selected. The home page must show that
        // taxpayer's name in the strong element of .workspace-context.
        StandInFixture.SignIn(context.Services.GetRequiredService<DesktopSession>(), rfc: "BBB020202BBB");

        var cut = context.Render<Home>();

        Assert.Equal("COMERCIALIZADORA BETA SA DE CV", cut.Find(".workspace-context strong").TextContent);
        Assert.Contains("Usuario Demo", cut.Find(".workspace-context").TextContent);
    }

    [Fact]
    public async Task choosing_a_taxpayer_card_selects_it_and_opens_the_dashboard()
    {
        await using var context = Pages();
        var session = StandInFixture.SignIn(context.Services.GetRequiredService<DesktopSession>());
        var navigation = context.Services.GetRequiredService<NavigationManager>();

        var cut = context.Render<Taxpayers>();
        // The card is found by its h2 name, and only its primary button is clicked.
        cut.FindAll("article.icon-card").Single(x => x.QuerySelector("h2")?.TextContent == "COMERCIALIZADORA BETA SA DE CV")
            .QuerySelector("button.primary")!.Click();

        Assert.Equal("BBB020202BBB", session.SelectedTaxpayer?.Rfc);
        // Navigation carries the session's Revision as seleccion, so the expected URI is built
        // from the revision after selection.
        Assert.EndsWith($"/dash?seleccion={session.Revision}", navigation.Uri);
    }

    [Fact]
    public async Task taxpayer_editor_checks_certificates_then_reaches_the_licence_refusal()
    {
        var session = StandInFixture.SignIn(Get<DesktopSession>());
        var catalogue = session.Taxpayers;
        var editor = Get<TaxpayerService>();
        // BeginEdit(0) opens the draft disposed at the end of the test; the tuple fills every
        // field the save checks before files.
        using var draft = editor.BeginEdit(0);
        (draft.Rfc, draft.Name, draft.Regime, draft.Ciec, draft.EFirmaPassword, draft.CsdPassword) =
            ("CCC030303CC3", "CONSTRUCTORA GAMA SA DE CV", DesktopRegimes.Values[0], "ciec-gama", "efirma", "csd");

        // Saving with the fields but no files fails on EFirmaKey before any licence call is made.
        var missing = await Assert.ThrowsAsync<WorkflowException>(() => editor.SaveAsync(draft, None));
        Assert.Equal("Debes agregar el archivo EFirmaKey.", missing.Message);

        foreach (var slot in Enum.GetValues<CertificateSlot>())
        {
            // Each CertificateSlot takes one queued dialog result. The enqueue must come before
            // AttachCertificateAsync, which returns the chosen file name. The third byte differs
            // per slot.
            dialogs.Certificates.Enqueue(new SelectedCertificate($"{slot}.bin", [1, 2, (byte)slot]));
            Assert.Equal($"{slot}.bin", await editor.AttachCertificateAsync(draft, slot, None));
        }
        var saved = await editor.SaveAsync(draft, None);

        // With all files attached, the save reaches the licence and is refused. Assert.Same shows
        // the session keeps the very same catalogue object.
        Assert.Equal((false, Licencias.Refusal), (saved.Saved, saved.Message));
        Assert.Same(catalogue, session.Taxpayers);
    }

    [Fact]
    public async Task manual_page_frames_the_manual()
    {
        await using var context = Pages();

        var cut = context.Render<Manual>();

        var link = cut.FindAll("a").Single(x => x.TextContent == "Abrir PDF").GetAttribute("href")!;
        // The PDF link is the manual URL with a ?v= query.
        Assert.StartsWith(ManualDocument.Url + "?v=", link);
        // The iframe shows the same link plus the viewer fragment, so both must change together.
        Assert.Equal(link + "#view=FitH&toolbar=1&navpanes=1", cut.Find("iframe").GetAttribute("src"));
    }

    [Fact]
    public void theme_is_kept_for_a_new_workspace_state()
    {
        // WorkspaceState persists to this real per-user file. The test saves its bytes first and
        // restores them in finally; if no file existed, it deletes the one the toggle wrote.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Hybrid", "workspace-preferences.json");
        var previous = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            var first = new WorkspaceState();
            var before = first.IsDark;
            first.ToggleTheme();

            // A second, fresh WorkspaceState reads the toggled value, which shows the theme is
            // written on toggle and read on construction.
            Assert.Equal(!before, new WorkspaceState().IsDark);
        }
        finally
        {
            if (previous is null) File.Delete(file);
            else File.WriteAllBytes(file, previous);
        }
    }

    [Fact]
    public async Task Startup_prepares_once_and_hands_its_result_once()
    {
        var access = Get<DesktopAccessService>();
        var startup = Get<DesktopStartupService>();
        var opened = 0;
        startup.WorkspaceOpened += () => opened++;

        // Two overlapping PrepareAsync calls must still run the check once and land on Demo.
        await Task.WhenAll(startup.PrepareAsync(None), startup.PrepareAsync(None));
        Assert.Equal(AccessStage.Demo, access.Stage);
        access.DismissDemo();
        // After DismissDemo moves the stage to Login, a later PrepareAsync must not check again;
        // otherwise the stage would return to Demo.
        await startup.PrepareAsync(None);

        // A second check would have offered the Demo again and left a new result.
        Assert.Equal(AccessStage.Login, access.Stage);
        Assert.StartsWith("Este equipo no tiene un usuario vinculado.", startup.TakePreparedResult()?.Message);
        // The prepared result is handed out once; the second take gets null.
        Assert.Null(startup.TakePreparedResult());
        startup.OpenWorkspace();
        startup.OpenWorkspace();
        // OpenWorkspace raises WorkspaceOpened only on its first call, so two calls count 1.
        Assert.Equal(1, opened);
    }
}
