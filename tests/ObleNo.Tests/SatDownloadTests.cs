using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalnoTia.Objetos.Licencias;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.Application.Notifications;
using ObleNo.Client;
using ObleNo.Platform.Windows;
using ObleNo.Platform.Windows.SAT;
using StandIn;
using StandIn.Sat;

namespace ObleNo.Tests;

/// <summary>
/// The SAT download jobs (J8 to J10) through SatDownloadService and SatDownloadAutomationCoordinator,
/// joined as App.xaml.cs joins them, with WindowsSatPortalAutomation driving Chromium (standing in for
/// Edge) against the portal stand-in and the API clients against the API stand-in, both served here
/// on 127.0.0.1:443 (stubs/setup.sh maps the SAT host names there and trusts the certificate).
/// </summary>
public sealed class SatDownloadTests : IAsyncLifetime
{
    private const string Rfc = "AAA010101AAA";
    private const string DeviceId = "sat-download-tests";
    private const string StoredReceived = "CFD10016-4E00-4000-8000-000000000016";
    // Received 2025-02-20: the SAT lists it, but only the portal holds its XML (data/portal/).
    private const string PortalOnly = "CFD10099-4E00-4000-8000-000000000099";
    private WebApplication standIn = null!;
    private ServiceProvider? services;

    public async Task InitializeAsync()
    {
        // The portal host names fix the port at 443; another run holding it is waited for.
        for (var attempt = 1; ; attempt++)
        {
            standIn = StandInHost.Build([], "https://127.0.0.1:443");
            try { await standIn.StartAsync(); return; }
            catch (IOException) when (attempt < 120) { await standIn.DisposeAsync(); await Task.Delay(1000); }
        }
    }

    public async Task DisposeAsync()
    {
        if (services is not null) await services.DisposeAsync();
        await standIn.DisposeAsync();
    }

    private T Get<T>() where T : notnull => services!.GetRequiredService<T>();

    /// <summary>Starts the session behind the licence with this taxpayer record, then registers the services as App.xaml.cs does.</summary>
    private void Start(oUsuarioContribuyente taxpayer)
    {
        taxpayer.ID = 1;
        taxpayer.RFC = Rfc;
        taxpayer.RazonSocial = "EMPRESA DEMO SA DE CV";
        var instance = new oInstancia { Us = new oUs { ID = 7, TipoLicencia = "Cloud", LimiteRFCs = 2 }, lstUsuarioContribuyente = [taxpayer] };
        var session = new DesktopSession();
        session.Start("usuario", "Usuario", DeviceId, DateTime.Now.AddDays(30), [new Taxpayer(1, Rfc, taxpayer.RazonSocial)], instance);
        session.SelectTaxpayer(1);
        var collection = new ServiceCollection();
        collection.AddSingleton(session);
        collection.AddTransient<IncomeService>();
        collection.AddSingleton<SatDownloadService>();
        collection.AddSingleton<ISatDownloadAutomationStore, WindowsSatDownloadAutomationStore>();
        collection.AddSingleton<SatDownloadAutomationCoordinator>();
        collection.AddSingleton<NotificationService>();
        collection.AddSingleton<OperationalAlertPublisher>();
        collection.AddSingleton<ISatPortalAutomation, WindowsSatPortalAutomation>();
        collection.AddObleNoClient(new IconApiOptions { BaseUrl = "https://localhost/api/" });
        services = collection.BuildServiceProvider();
    }

    private async Task SignInWithCiecAsync()
    {
        var service = Get<SatDownloadService>();
        var start = await service.StartAsync(CancellationToken.None);
        // The code a person would read off the captcha image: the stand-in knows what it drew.
        var login = await service.LoginWithPasswordAsync(SatSessions.CaptchaShownIn(start.Captcha!)!, CancellationToken.None);
        Assert.True(login.Authenticated, login.Message);
    }

    [Fact]
    public async Task Manual_download_by_date_range_uploads_the_missing_xml_and_income_shows_it()
    {
        Start(new oUsuarioContribuyente { CIEC = "ciec-demo" });
        await SignInWithCiecAsync();
        var filter = new SatDownloadFilter("Facturas", "Recibidos", new(2025, 2, 1), new(2025, 2, 28, 23, 59, 59), "", "", "Todos", "Todos", "Todos");

        var result = await Get<SatDownloadAutomationCoordinator>().ExecuteManualAsync(filter, null, CancellationToken.None);

        Assert.Equal([StoredReceived, PortalOnly], result.Found.Select(x => x.folioFiscal).Order());
        Assert.Equal((1, 1), (result.Pending, result.Uploaded));
        Assert.Empty(result.Issues);
        var income = Get<IncomeService>();
        var shown = await income.QueryAsync(new IncomeFilter("Recibidos", 2025, Period: 2), await income.LoadAsync(CancellationToken.None), CancellationToken.None);
        Assert.Contains(shown.Rows, x => x.UUID == PortalOnly);
    }

    [Fact]
    public async Task Automation_schedule_is_saved_and_its_run_uploads_the_missing_xml()
    {
        const string password = "clave-efirma";
        var (certificate, key) = EFirma(password);
        Start(new oUsuarioContribuyente { eFirmaCer = Convert.ToBase64String(certificate), eFirmaKey = Convert.ToBase64String(key), eFirmaPass = password });
        var service = Get<SatDownloadService>();
        await service.StartForCertificateAsync(CancellationToken.None);
        var login = await service.LoginWithCertificateAsync(CancellationToken.None);
        Assert.True(login.Authenticated, login.Message);
        var coordinator = Get<SatDownloadAutomationCoordinator>();
        await coordinator.StartAsync();

        await coordinator.SaveAsync(new oUsuarioContribuyenteDescargaSAT
        {
            Activo = true, IntervaloMinutos = 60, ConsultarEmitidos = true, ConsultarRecibidos = true, ConsultarVigentes = true,
            FechaDesdeVigentes = new(2025, 2, 1), FechaHastaVigentes = new(2025, 2, 28), IncluirFacturas = true, IncluirRetenciones = true,
            TipoComprobante = "Todos", Complemento = "Todos",
        }, CancellationToken.None);
        await coordinator.RunNowAsync(CancellationToken.None);

        var run = coordinator.Snapshot.History[0];
        Assert.Equal(("Concluida", 2, 1), (run.Status, run.Found, run.Uploaded));
        var saved = await new WindowsSatDownloadAutomationStore().LoadAsync(DeviceId, Rfc, 1, CancellationToken.None);
        Assert.True(saved!.Activo);
        Assert.True(saved.ProximaEjecucion > saved.UltimaEjecucion);
    }

    [Fact]
    public async Task Pending_xml_is_recovered_by_uuid()
    {
        Start(new oUsuarioContribuyente { CIEC = "ciec-demo" });
        await SignInWithCiecAsync();

        var result = await Get<SatDownloadAutomationCoordinator>().RecoverPendingXmlAsync(null, CancellationToken.None);

        Assert.Equal((1, 1, 1, 0), (result.Requested, result.Found, result.Uploaded, result.Remaining));
        Assert.Empty(result.Issues);
    }

    [Fact]
    public async Task Wrong_captcha_is_refused_with_the_portal_message_and_a_new_captcha()
    {
        Start(new oUsuarioContribuyente { CIEC = "ciec-demo" });
        var service = Get<SatDownloadService>();
        var start = await service.StartAsync(CancellationToken.None);
        var wrong = SatSessions.CaptchaShownIn(start.Captcha!) == "000000" ? "111111" : "000000";

        var login = await service.LoginWithPasswordAsync(wrong, CancellationToken.None);

        Assert.False(login.Authenticated);
        Assert.Equal("El código de la imagen (captcha) no es correcto. Se generó un nuevo captcha.", login.Message);
        Assert.NotNull(SatSessions.CaptchaShownIn(login.Captcha!));
        Assert.False(service.IsPortalAuthenticated);
    }

    /// <summary>A self-signed e.firma: the certificate names the RFC in x500UniqueIdentifier, the key is encrypted PKCS#8.</summary>
    private static (byte[] Certificate, byte[] Key) EFirma(string password)
    {
        using var rsa = RSA.Create(2048);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName("EMPRESA DEMO SA DE CV");
        name.Add("2.5.4.45", Rfc + " / XAXX010101000");
        using var certificate = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return (certificate.Export(X509ContentType.Cert),
            rsa.ExportEncryptedPkcs8PrivateKey(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
    }
}
