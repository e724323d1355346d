/*
 * Starts StandInHost on the local HTTPS port once for the test classes of the "StandIn" collection
 * and exposes its CfdiStore, so tests can seed CFDI and read what the client sent. Static helpers
 * sign a DesktopSession in with a two-taxpayer catalogue, register the services against BaseUrl
 * and a per-test root folder, build them with scope and build validation, and produce CFDI 4.0
 * invoice XML. Dialogs answers picker and save requests from queues and lists a test fills
 * beforehand. A test calls Register, then Build, then signs in the resolved DesktopSession before
 * calling any service.
 */
using System.Text;
using CalnoTia.Objetos.Licencias;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.Application.Files;
using ObleNo.Application.Notifications;
using ObleNo.Application.Support;
using ObleNo.Application.Taxpayers;
using ObleNo.Application.Tools;
using ObleNo.Application.Workspace;
using ObleNo.Client;
using ObleNo.LocalServices;
using ObleNo.Platform.Windows;
using ObleNo.Platform.Windows.SAT;
using StandIn;
using StandIn.Store;

namespace ObleNo.Tests;

/// <summary>
/// The vendor API and SAT portal stand-in, started once on this machine's port 443 (the host names
/// the code uses are mapped here by stubs/setup.sh), and the program's services joined as
/// App.xaml.cs joins them. Only the dialog-bound classes of ObleNo are replaced (Dialogs).
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// The API root that AddObleNoClient is given in Register.
    /// </summary>
    public const string BaseUrl = "https://localhost/api/";
    /// <summary>
    /// Set by InitializeAsync; reading it before that yields null.
    /// </summary>
    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// Resolved from the host's own container on each read, so tests share the one store the host
    /// serves from.
    /// </summary>
    public CfdiStore Store => App.Services.GetRequiredService<CfdiStore>();

    /// <summary>
    /// xUnit calls this once for the collection before its first test, and DisposeAsync after its
    /// last one.
    /// </summary>
    public async Task InitializeAsync() => App = await StandInHost.StartAsync("https://127.0.0.1:443");
    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>
    /// A session started behind the refusing licence stand-in, as a signed-in user would have it.
    /// </summary>
    public static DesktopSession SignIn(DesktopSession session, string license = "Cloud", string rfc = "AAA010101AAA", string account = "usuario")
    {
        // Two taxpayers of the same user, so rfc can pick either AAA010101AAA (ID 1) or
        // BBB020202BBB (ID 2); tests also use these IDs.
        var taxpayers = new List<oUsuarioContribuyente>
        {
            new() { ID = 1, UsuarioID = 7, RFC = "AAA010101AAA", RazonSocial = "EMPRESA DEMO SA DE CV", Regimen = "601 - General de Ley Personas Morales", CIEC = "ciec-demo" },
            new() { ID = 2, UsuarioID = 7, RFC = "BBB020202BBB", RazonSocial = "COMERCIALIZADORA BETA SA DE CV", Regimen = "601 - General de Ley Personas Morales", CIEC = "ciec-beta" }
        };
        // The instance carries the same list as its catalogue, so the taxpayers given to Start and
        // the catalogue agree on IDs.
        var instance = new oInstancia { Us = new oUs { ID = 7, TipoLicencia = license, LimiteRFCs = 3, NSystem = "ObleNo" }, lstUsuarioContribuyente = taxpayers };
        session.Start(account, "Usuario Demo", "equipo-pruebas", DateTime.Now.AddDays(30),
            taxpayers.Select(x => new Taxpayer(x.ID, x.RFC, x.RazonSocial)).ToArray(), instance);
        // Single throws if rfc is not one of the two catalogue RFCs.
        session.SelectTaxpayer(taxpayers.Single(x => x.RFC == rfc).ID);
        return session;
    }

    /// <summary>
    /// The registrations of App.xaml.cs that run here; the local document root is a folder of the test.
    /// </summary>
    public static ServiceCollection Register(string root, Dialogs dialogs)
    {
        // A fresh collection on each call, so each test that calls this gets its own singletons,
        // among them DesktopSession.
        var services = new ServiceCollection();
        // An empty configuration: services that read settings get no values.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        // WorkspaceState is scoped; with ValidateScopes on in Build, resolving it from the root
        // provider throws, so it has to come from a scope.
        services.AddScoped<WorkspaceState>();
        services.AddSingleton<DesktopSession>();
        services.AddSingleton<ArtifactWorkspace>();
        services.AddSingleton<IArtifactFileActions, WindowsArtifactFileActions>();
        services.AddSingleton<DesktopAccessService>();
        services.AddSingleton<DesktopStartupService>();
        services.AddTransient<TaxpayerService>();
        // The one Dialogs object is registered under each picker and save interface, so what a
        // test puts in it answers every one of them.
        services.AddSingleton<ICertificateFilePickerService>(dialogs);
        services.AddSingleton<ILogoFilePickerService>(dialogs);
        services.AddTransient<UuidSearchService>();
        services.AddTransient<CfdiExplorerService>();
        services.AddTransient<CfdiStatusService>();
        services.AddTransient<FiscalViewerService>();
        services.AddTransient<RelatedDocumentsService>();
        services.AddTransient<PpdService>();
        services.AddTransient<NonconformingService>();
        services.AddTransient<IncomeService>();
        services.AddTransient<ExpenseService>();
        services.AddTransient<PaymentService>();
        services.AddTransient<TransferredTaxesService>();
        services.AddTransient<RetainedTaxesService>();
        services.AddTransient<WsSatService>();
        services.AddSingleton<IWsSatAutomationStore, WindowsWsSatAutomationStore>();
        services.AddSingleton<WsSatAutomationCoordinator>();
        services.AddSingleton<SatDownloadService>();
        services.AddSingleton<ISatDownloadAutomationStore, WindowsSatDownloadAutomationStore>();
        services.AddSingleton<SatDownloadAutomationCoordinator>();
        services.AddTransient<SatMetadataService>();
        services.AddTransient<XmlReadingService>();
        services.AddTransient<XmlSynchronizationService>();
        services.AddTransient<XmlOrganizerService>();
        services.AddTransient<GardabexReconciliationService>();
        services.AddTransient<GardabexReconciliationReportService>();
        services.AddSingleton<IGardabexAnalyticalWriter, GardabexAnalyticalWriter>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<OperationalAlertPublisher>();
        services.AddTransient<SupportService>();
        services.AddTransient<PayrollService>();
        services.AddTransient<PayrollReportService>();
        services.AddSingleton<IPayrollAnalyticalWriter, PayrollAnalyticalWriter>();
        services.AddTransient<PpdReportService>();
        services.AddSingleton<IPpdAnalyticalWriter, PpdAnalyticalWriter>();
        services.AddTransient<DashboardService>();
        services.AddTransient<GridReportService>();
        services.AddTransient<FiscalPreCloseService>();
        services.AddTransient<DiotService>();
        services.AddTransient<DiotTextReportService>();
        services.AddSingleton<DiotTextWriter>();
        // Two separate registrations, so IGridReportWriter and IUuidReportWriter each get their
        // own UuidReportWriter singleton.
        services.AddSingleton<IGridReportWriter, UuidReportWriter>();
        services.AddTransient<DocumentService>();
        services.AddTransient<UuidReportService>();
        services.AddSingleton<IUuidReportWriter, UuidReportWriter>();
        // The factory passes root, so opened documents are written under the test's folder, as the
        // path asserted in ToolJobsTests shows.
        services.AddSingleton<IWindowsDocumentService>(sp => new WindowsDocumentService(sp.GetRequiredService<ArtifactWorkspace>(), root));
        services.AddSingleton<IReportFileService>(dialogs);
        services.AddSingleton<IDiotTextFileService>(dialogs);
        services.AddSingleton<IHardwareInfoService, WindowsHardwareInfoService>();
        services.AddSingleton<IFileService, WindowsFileService>();
        services.AddSingleton<IFilePickerService>(dialogs);
        services.AddSingleton<IMultipleFilePickerService>(dialogs);
        services.AddSingleton<IFolderPickerService>(dialogs);
        // Takes the same DesktopSession singleton the tests sign in, together with root, so
        // synchronised XML lands under the test folder.
        services.AddSingleton<IXmlSynchronizationStore>(sp => new WindowsXmlSynchronizationStore(sp.GetRequiredService<DesktopSession>(), root));
        services.AddSingleton<IXmlOrganizerStore, WindowsXmlOrganizerStore>();
        services.AddSingleton<ISatPortalAutomation, WindowsSatPortalAutomation>();
        services.AddSingleton<IGardabexWorkbookReader, GardabexWorkbookReader>();
        // Points the client at BaseUrl, the API served by the host started in InitializeAsync.
        services.AddObleNoClient(new IconApiOptions { BaseUrl = BaseUrl });
        return services;
    }

    /// <summary>A CFDI 4.0 invoice paid in one payment, with 16 % VAT on its one concept.</summary>
    public static byte[] Invoice(string uuid, DateTime date, string issuer, string receiver, decimal subTotal) => Encoding.UTF8.GetBytes(FormattableString.Invariant($"""
        <?xml version="1.0" encoding="UTF-8"?>
        <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" Version="4.0" Fecha="{date:yyyy-MM-ddTHH:mm:ss}" FormaPago="03" SubTotal="{subTotal:0.00}" Moneda="MXN" Total="{subTotal * 1.16m:0.00}" TipoDeComprobante="I" Exportacion="01" MetodoPago="PUE" LugarExpedicion="06600">
          <cfdi:Emisor Rfc="{issuer}" Nombre="EMISOR {issuer}" RegimenFiscal="601"/>
          <cfdi:Receptor Rfc="{receiver}" Nombre="RECEPTOR {receiver}" DomicilioFiscalReceptor="64000" RegimenFiscalReceptor="601" UsoCFDI="G01"/>
          <cfdi:Conceptos>
            <cfdi:Concepto ClaveProdServ="50202306" Cantidad="1" ClaveUnidad="H87" Descripcion="Mercancía" ValorUnitario="{subTotal:0.00}" Importe="{subTotal:0.00}" ObjetoImp="02"><cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Base="{subTotal:0.00}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{subTotal * 0.16m:0.00}"/></cfdi:Traslados></cfdi:Impuestos></cfdi:Concepto>
          </cfdi:Conceptos>
          <cfdi:Impuestos TotalImpuestosTrasladados="{subTotal * 0.16m:0.00}"><cfdi:Traslados><cfdi:Traslado Base="{subTotal:0.00}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{subTotal * 0.16m:0.00}"/></cfdi:Traslados></cfdi:Impuestos>
          <cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="1.1" UUID="{uuid}" FechaTimbrado="{date.AddSeconds(30):yyyy-MM-ddTHH:mm:ss}" RfcProvCertif="SAT970701NN3"/></cfdi:Complemento>
        </cfdi:Comprobante>
        """));

    /// <summary>
    /// ValidateOnBuild makes every registration be constructed once at build time, so a missing
    /// dependency fails here rather than at the first Get; ValidateScopes rejects scoped services
    /// taken from the root provider.
    /// </summary>
    public static ServiceProvider Build(ServiceCollection services) =>
        services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
}

/// <summary>
/// Test classes marked with [Collection("StandIn")] share one StandInFixture and, being in one
/// collection, do not run in parallel with each other.
/// </summary>
[CollectionDefinition("StandIn")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;

/// <summary>
/// Stands in for the WPF dialogs of ObleNo (pickers and the report save dialog): it answers with what
/// the test set and saves reports into the test's folder.
/// </summary>
public sealed class Dialogs(string folder) : ICertificateFilePickerService, ILogoFilePickerService, IFilePickerService,
    IMultipleFilePickerService, IFolderPickerService, IReportFileService, IDiotTextFileService
{
    /// <summary>
    /// Each certificate pick takes the next one queued; an empty queue answers null.
    /// </summary>
    public Queue<SelectedCertificate> Certificates { get; } = new();
    /// <summary>
    /// Returned as is by every logo pick.
    /// </summary>
    public SelectedLogo Logo { get; set; } = null!;
    /// <summary>
    /// A single-file pick answers the first entry, or null when empty; a multiple pick answers a
    /// copy of all entries in order.
    /// </summary>
    public List<string> Files { get; } = [];
    /// <summary>
    /// Each folder pick takes the next folder queued; an empty queue answers null.
    /// </summary>
    public Queue<string> Folders { get; } = new();
    /// <summary>
    /// Full paths of the saved reports, in the order they were written.
    /// </summary>
    public List<string> Saved { get; } = [];

    public Task<SelectedCertificate> PickAsync(CertificateSlot slot, CancellationToken ct) => Task.FromResult(Certificates.TryDequeue(out var x) ? x : null!);
    public Task<SelectedLogo> PickLogoAsync(CancellationToken ct) => Task.FromResult(Logo);
    public Task<string> PickAsync(FilePickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult(Files.FirstOrDefault()!);
    public Task<IReadOnlyList<string>> PickManyAsync(FilePickerRequest request, CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<string>>(Files.ToArray());
    public Task<string> PickAsync(CancellationToken cancellationToken = default) => Task.FromResult(Folders.TryDequeue(out var x) ? x : null!);
    /// <summary>
    /// Excel and text saves take the same path: the suggested name is kept as the file name inside
    /// folder.
    /// </summary>
    public Task<string?> SaveExcelAsync(string suggestedName, byte[] data, CancellationToken ct) => Save(suggestedName, data);
    public Task<string?> SaveTextAsync(string suggestedName, byte[] data, CancellationToken ct) => Save(suggestedName, data);

    /// <summary>
    /// Creates folder on first use (CreateDirectory does nothing if it exists), overwrites a file
    /// of the same name and returns the full path; the cancellation tokens of its callers are not
    /// passed in.
    /// </summary>
    private async Task<string?> Save(string name, byte[] data)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        await File.WriteAllBytesAsync(path, data);
        Saved.Add(path);
        return path;
    }
}
