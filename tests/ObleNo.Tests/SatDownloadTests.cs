/*
 * Runs whole SAT download flows. A session is signed in for an RFC used only by that test, and the
 * portal is logged into either by CIEC with a captcha or by e.firma. The coordinator then searches
 * the portal, uploads the XML the API lacks and reports counts. Each test builds its own service
 * provider over a new root folder through StandInFixture, but the fixture's store is shared across
 * the collection. For that reason every file a test adds to the store's portal folder is recorded
 * in satOnly and deleted in DisposeAsync. Received seeds one invoice in the API store and one only
 * in the portal folder, and the tests assert how many were found, pending and uploaded.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CalnoTia.Objetos.Licencias;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.Application.Tools;
using ObleNo.Platform.Windows;
using StandIn.Sat;
using StandIn.Store;

namespace ObleNo.Tests;

/// <summary>
/// The SAT download jobs through SatDownloadService and SatDownloadAutomationCoordinator,
/// joined as App.xaml.cs joins them, with WindowsSatPortalAutomation driving Chromium (standing in for
/// Edge) against the SAT portal stand-in and the API clients against the API stand-in. Each test has a
/// taxpayer of its own: one CFDI the API already stores and one only the SAT holds (data/portal/).
/// </summary>
[Collection("StandIn")]
public sealed class SatDownloadTests(StandInFixture standIn) : IAsyncLifetime
{
    private const string Supplier = "PRV010101AA1";
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit creates one instance per test, so no test sees XML saved by another.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("obleno-sat-").FullName;
    /// <summary>
    /// These files sit in the shared store's data folder, where later tests would otherwise find
    /// them.
    /// </summary>
    private readonly List<string> satOnly = [];
    private ServiceProvider provider = null!;

    public Task InitializeAsync()
    {
        provider = StandInFixture.Build(StandInFixture.Register(root, new Dialogs(root)));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The portal files are deleted first, then the provider is disposed and the root folder
        // removed.
        satOnly.ForEach(File.Delete);
        await provider.DisposeAsync();
        Directory.Delete(root, true);
    }

    private T Get<T>() where T : notnull => provider.GetRequiredService<T>();

    /// <summary>
    /// For job 8 and item 1 this gives 5A708001-4E00-4000-8000-000000000008. The job number keeps
    /// different tests' UUIDs apart, and n separates the two invoices of one test. n must be one
    /// digit and job below 100 for the first group to stay eight characters.
    /// </summary>
    private static string Uuid(int job, int n) => $"5A7{job:00}00{n}-4E00-4000-8000-0000000000{job:00}";

    /// <summary>Starts the session behind the licence with this taxpayer record.</summary>
    private void SignIn(string rfc, oUsuarioContribuyente taxpayer)
    {
        // ID 1 matches the Taxpayer(1, …) passed to Start and the SelectTaxpayer(1) call below.
        taxpayer.ID = 1;
        taxpayer.RFC = rfc;
        taxpayer.RazonSocial = "RECEPTOR " + rfc;
        // The licence record lists only this taxpayer.
        var instance = new oInstancia { Us = new oUs { ID = 7, TipoLicencia = "Cloud", LimiteRFCs = 2 }, lstUsuarioContribuyente = [taxpayer] };
        var session = Get<DesktopSession>();
        session.Start("usuario", "Usuario Demo", "equipo-sat", DateTime.Now.AddDays(30), [new Taxpayer(1, rfc, taxpayer.RazonSocial)], instance);
        session.SelectTaxpayer(1);
    }

    /// <summary>A received invoice the API stores and one only the SAT holds, both of the month given.</summary>
    private string Received(int job, string rfc, int month)
    {
        // The invoice of day 5 goes straight into the API store. The one of day 20 goes only into
        // the portal folder, so it is the only one to upload.
        standIn.Store.Add(StandInFixture.Invoice(Uuid(job, 1), new DateTime(2025, month, 5, 9, 0, 0), Supplier, rfc, 1000m));
        var path = Path.Combine(standIn.Store.DataFolder, "portal", Uuid(job, 2) + ".xml");
        File.WriteAllBytes(path, StandInFixture.Invoice(Uuid(job, 2), new DateTime(2025, month, 20, 16, 30, 0), Supplier, rfc, 500m));
        satOnly.Add(path);
        // The returned UUID is the one the API does not hold.
        return Uuid(job, 2);
    }

    private async Task SignInWithCiecAsync()
    {
        var service = Get<SatDownloadService>();
        var start = await service.StartAsync(None);
        // The code a person would read off the captcha image: the stand-in knows what it drew.
        var login = await service.LoginWithPasswordAsync(SatSessions.CaptchaShownIn(start.Captcha!)!, None);
        Assert.True(login.Authenticated, login.Message);
    }

    [Fact]
    public async Task Manual_download_by_date_range_uploads_the_missing_xml_and_income_shows_it()
    {
        const string rfc = "EDA080808AB8";
        SignIn(rfc, new oUsuarioContribuyente { CIEC = "ciec-demo" });
        var missing = Received(8, rfc, 3);
        await SignInWithCiecAsync();
        // The range covers all of March 2025, up to 23:59:59 on the 31st, so both invoices of
        // month 3 fall inside it.
        var filter = new SatDownloadFilter("Facturas", "Recibidos", new(2025, 3, 1), new(2025, 3, 31, 23, 59, 59), "", "", "Todos", "Todos", "Todos");

        var result = await Get<SatDownloadAutomationCoordinator>().ExecuteManualAsync(filter, null, None);

        // Both invoices are found; one is already stored, so one is pending and one is uploaded.
        Assert.Equal([Uuid(8, 1), missing], result.Found.Select(x => x.folioFiscal).Order());
        Assert.Equal((1, 1), (result.Pending, result.Uploaded));
        Assert.Empty(result.Issues);
        var income = Get<IncomeService>();
        // Income for March then lists both, which shows the upload reached the API.
        var shown = await income.QueryAsync(new IncomeFilter("Recibidos", 2025, Period: 3), await income.LoadAsync(None), None);
        Assert.Equal([Uuid(8, 1), missing], shown.Rows.Select(x => x.UUID).Order());

        // The retentions portal, by dates: the retention CFDI AAA issued (data/portal/) is found and
        // uploaded, and XML synchronization saves it under Retenciones.
        const string retention = "CFD10100-4E00-4000-8000-000000000100";
        // Signing in again replaces the session's taxpayer with AAA010101AAA, and the portal login
        // is repeated for it.
        SignIn("AAA010101AAA", new oUsuarioContribuyente { CIEC = "ciec-demo" });
        await SignInWithCiecAsync();
        // The with expression copies the filter and changes only portal, direction and start date,
        // so the range still spans March 2025.
        var retentions = await Get<SatDownloadAutomationCoordinator>().ExecuteManualAsync(
            filter with { Portal = "Retenciones e inf. de pagos", Direction = "Emitidos", From = new(2025, 3, 1) }, null, None);
        Assert.Equal((retention, 1), (Assert.Single(retentions.Found).folioFiscal, retentions.Uploaded));
        await Get<XmlSynchronizationService>().SynchronizeAsync(null, None);
        // Synchronization saves the retention under root, RFC, Retenciones, direction, year, month
        // and type R.
        Assert.True(File.Exists(Path.Combine(root, "AAA010101AAA", "Retenciones", "Emitidos", "2025", "3", "R", retention + ".xml")));
    }

    [Fact]
    public async Task Automation_schedule_is_saved_and_its_run_uploads_the_missing_xml()
    {
        const string rfc = "EDB090909AB9", password = "clave-efirma";
        // The certificate and key are stored on the taxpayer in Base64, together with the password
        // that decrypts the key.
        var (certificate, key) = EFirma(rfc, password);
        SignIn(rfc, new oUsuarioContribuyente { eFirmaCer = Convert.ToBase64String(certificate), eFirmaKey = Convert.ToBase64String(key), eFirmaPass = password });
        var missing = Received(9, rfc, 4);
        var service = Get<SatDownloadService>();
        await service.StartForCertificateAsync(None);
        var login = await service.LoginWithCertificateAsync(None);
        Assert.True(login.Authenticated, login.Message);
        var coordinator = Get<SatDownloadAutomationCoordinator>();
        // The coordinator is started before the schedule is saved and run.
        await coordinator.StartAsync();

        await coordinator.SaveAsync(new oUsuarioContribuyenteDescargaSAT
        {
            Activo = true, IntervaloMinutos = 60, FechaDesdeVigentes = new(2025, 4, 1), FechaHastaVigentes = new(2025, 4, 30),
            FechaDesdeCancelados = new(2025, 4, 1), FechaHastaCancelados = new(2025, 4, 30), IncluirRetenciones = true,
        }, None);
        // The saved schedule runs at once, and its April 2025 dates cover both invoices of job 9.
        await coordinator.RunNowAsync(None);

        // History[0] is read as this run's entry.
        var run = coordinator.Snapshot.History[0];
        Assert.Equal(("Concluida", 2, 1), (run.Status, run.Found, run.Uploaded));
        Assert.NotNull(standIn.Store.Find(missing));
        // The schedule is read back from disk under the session's device "equipo-sat" and taxpayer
        // id 1.
        var saved = await new WindowsSatDownloadAutomationStore().LoadAsync("equipo-sat", rfc, 1, None);
        Assert.True(saved!.Activo);
        // After the run, the next run is scheduled later than the last one.
        Assert.True(saved.ProximaEjecucion > saved.UltimaEjecucion);
    }

    [Fact]
    public async Task Pending_xml_is_recovered_by_uuid()
    {
        const string rfc = "EDC101010AC1";
        SignIn(rfc, new oUsuarioContribuyente { CIEC = "ciec-demo" });
        // The metadata added below is shared with the fixture while it is running, so it is
        // changed under the list's own lock.
        var missing = Received(10, rfc, 5);
        // The SAT's metadata lists it, so the status viewer counts it as pending download.
        lock (standIn.Store.Estado.Metadatos)
            standIn.Store.Estado.Metadatos.Add(new Metadato
            {
                UUID = missing, RfcEmisor = Supplier, NombreEmisor = "EMISOR " + Supplier, RfcReceptor = rfc, NombreReceptor = "RECEPTOR " + rfc,
                RfcPac = "SAT970701NN3", FechaEmision = new(2025, 5, 20, 16, 30, 0), FechaCertificacionSat = new(2025, 5, 20, 16, 30, 30),
                Monto = 580m, EfectoComprobante = "I", Estatus = "Vigente",
            });
        await SignInWithCiecAsync();

        var result = await Get<SatDownloadAutomationCoordinator>().RecoverPendingXmlAsync(null, None);

        // One pending UUID was requested, found and uploaded, leaving none.
        Assert.Equal((1, 1, 1, 0), (result.Requested, result.Found, result.Uploaded, result.Remaining));
        Assert.Empty(result.Issues);
    }

    [Fact]
    public async Task Wrong_captcha_is_refused_with_the_portal_message_and_a_new_captcha()
    {
        SignIn("EDD111111AD1", new oUsuarioContribuyente { CIEC = "ciec-demo" });
        var service = Get<SatDownloadService>();
        var start = await service.StartAsync(None);
        // Whichever of two codes differs from the one shown is chosen, so the login is sure to
        // fail.
        var wrong = SatSessions.CaptchaShownIn(start.Captcha!) == "000000" ? "111111" : "000000";

        var login = await service.LoginWithPasswordAsync(wrong, None);

        Assert.False(login.Authenticated);
        Assert.Equal("El código de la imagen (captcha) no es correcto. Se generó un nuevo captcha.", login.Message);
        // A new captcha comes back with the refusal.
        Assert.NotNull(SatSessions.CaptchaShownIn(login.Captcha!));
        Assert.False(service.IsPortalAuthenticated);
    }

    /// <summary>A self-signed e.firma: the certificate names the RFC in x500UniqueIdentifier, the key is encrypted PKCS#8.</summary>
    private static (byte[] Certificate, byte[] Key) EFirma(string rfc, string password)
    {
        // The one 2048-bit RSA key both signs the certificate and is exported as the key file.
        using var rsa = RSA.Create(2048);
        var name = new X500DistinguishedNameBuilder();
        name.AddCommonName("RECEPTOR " + rfc);
        name.Add("2.5.4.45", rfc + " / XAXX010101000");
        // Validity starts a day in the past, so the certificate is already in force when the test
        // runs.
        using var certificate = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // The key is encrypted with the password using AES-256-CBC, SHA-256 and 2048 iterations;
        // the test then passes the same password as eFirmaPass.
        return (certificate.Export(X509ContentType.Cert),
            rsa.ExportEncryptedPkcs8PrivateKey(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048)));
    }
}
