/*
 * Boots the WPF desktop host: it reads JSON settings, registers application, platform and client
 * services in one dependency-injection container, and builds it with scope and build-time
 * validation. It then starts the two SAT automation coordinators and shows the main window,
 * passing it the built provider. Once the UI thread goes idle, it moves application files that the
 * current install no longer lists into a separate backup folder for that run under local
 * application data, unless --defer-maintenance was passed. The provider lives in one field, which
 * DisposeServicesAsync clears and disposes at most once.
 */
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.Client;
using ObleNo.Application.Notifications;
using ObleNo.Application.Support;
using ObleNo.Application.Taxpayers;
using ObleNo.Application.Files;
using ObleNo.Application.Tools;
using ObleNo.Application.Workspace;
using ObleNo.LocalServices;
using ObleNo.Platform.Windows;
using ObleNo.Platform.Windows.SAT;
using ObleNo.UI.Components;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ObleNo.Installation;

namespace ObleNo.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Holds the built container from OnStartup until DisposeServicesAsync swaps it to null, so it
    /// is null before startup builds it and after disposal.
    /// </summary>
    private ServiceProvider? services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // appsettings.json must exist beside the executable or Build throws;
        // appsettings.Local.json is optional and, being added later, overrides any key the first
        // file also sets.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddJsonFile("appsettings.Local.json", optional: true)
            .Build();
        // A missing Api section makes Get return null, so a default-constructed options object is
        // used instead.
        var apiOptions = configuration.GetSection("Api").Get<IconApiOptions>() ?? new IconApiOptions();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddWpfBlazorWebView();
        services.AddSingleton(configuration.GetSection("Startup").Get<StartupPresentationOptions>()
            ?? new StartupPresentationOptions());
        // WorkspaceState is registered as scoped, so with ValidateScopes on it can be resolved
        // only inside a scope, never straight from the root provider.
        services.AddScoped<WorkspaceState>();
        services.AddSingleton<DesktopSession>();
        services.AddSingleton<ArtifactWorkspace>();
        services.AddSingleton<IArtifactFileActions, WindowsArtifactFileActions>();
        services.AddSingleton<DesktopAccessService>();
        services.AddSingleton<DesktopStartupService>();
        services.AddSingleton<IApplicationUpdateLauncher, DesktopApplicationUpdateLauncher>();
        services.AddTransient<TaxpayerService>();
        // These pickers are constructed here rather than by the container so they can receive the
        // application's Dispatcher.
        services.AddSingleton<ICertificateFilePickerService>(new WindowsCertificateFilePickerService(Dispatcher));
        services.AddSingleton<ILogoFilePickerService>(new WindowsCertificateFilePickerService(Dispatcher));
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
        services.AddSingleton<IGridReportWriter, UuidReportWriter>();
        services.AddTransient<DocumentService>();
        services.AddTransient<UuidReportService>();
        services.AddSingleton<IUuidReportWriter, UuidReportWriter>();
        services.AddSingleton<IWindowsDocumentService, WindowsDocumentService>();
        services.AddSingleton<IReportFileService, WindowsReportFileService>();
        // Resolves the IReportFileService singleton and casts it, so both interfaces share one
        // WindowsReportFileService instance; the cast throws if IReportFileService is ever bound
        // to another type.
        services.AddSingleton<IDiotTextFileService>(sp => (WindowsReportFileService)sp.GetRequiredService<IReportFileService>());
        services.AddSingleton<IHardwareInfoService, WindowsHardwareInfoService>();
        services.AddSingleton<IAccessCredentialStore, WindowsAccessCredentialStore>();
        services.AddSingleton<IFileService, WindowsFileService>();
        // One picker instance is registered for both the single and the multiple selection
        // interfaces, so both resolve to the same object.
        var picker = new WindowsFilePickerService(Dispatcher);
        services.AddSingleton<IFilePickerService>(picker);
        services.AddSingleton<IMultipleFilePickerService>(picker);
        services.AddSingleton<IFolderPickerService>(new WindowsFolderPickerService(Dispatcher));
        services.AddSingleton<IXmlSynchronizationStore, WindowsXmlSynchronizationStore>();
        services.AddSingleton<IXmlOrganizerStore, WindowsXmlOrganizerStore>();
        services.AddSingleton<ISatPortalAutomation, WindowsSatPortalAutomation>();
        services.AddSingleton<IGardabexWorkbookReader, GardabexWorkbookReader>();
        services.AddObleNoClient(apiOptions);
        // ValidateOnBuild makes construction fail here, during startup, if any registered service
        // cannot be built from the registrations.
        this.services = services.BuildServiceProvider(new ServiceProviderOptions
        {
            ValidateScopes = true,
            ValidateOnBuild = true
        });
        // The returned tasks are not awaited, so OnStartup goes on to open the window while both
        // coordinators start their work.
        this.services.GetRequiredService<SatDownloadAutomationCoordinator>().StartAsync(CancellationToken.None);
        this.services.GetRequiredService<WsSatAutomationCoordinator>().StartAsync(CancellationToken.None);
        // The window receives the whole provider, which is why the container must be built before
        // this line.
        MainWindow = new MainWindow(this.services);
        MainWindow.Show();
        // Queued at ApplicationIdle priority so the file cleanup runs only after the window has
        // been shown and the dispatcher has no more urgent work.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            // Passing --defer-maintenance, in any letter case, skips the cleanup for this run.
            if (e.Args.Contains("--defer-maintenance", StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                var root = AppContext.BaseDirectory;
                // Files the earlier install listed in the legacy manifest; a missing manifest
                // gives an empty list, leaving only the fixed names ArchiveObsolete adds on its
                // own.
                var previous = InstallationMaintenance.ReadInventory(
                    Path.Combine(root, InstallationMaintenance.LegacyManifestName));
                // A UTC timestamp in yyyyMMddHHmmss form plus a 32-digit hex GUID gives each run
                // its own backup folder, so two runs in the same second never share one.
                var backup = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ObleNo", "Updater", "Obsolete",
                    DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
                InstallationMaintenance.ArchiveObsolete(root, previous, backup);
            }
            catch (Exception exception)
            {
                // Any failure, such as invalid manifest JSON or a backup path overlapping the
                // install, is only traced as a warning so the running app carries on.
                Trace.TraceWarning("No fue posible retirar componentes antiguos: {0}", exception.Message);
            }
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
    }

    internal async ValueTask DisposeServicesAsync()
    {
        // Interlocked.Exchange hands the provider to the first caller only; concurrent or later
        // calls see null and return without disposing twice.
        var provider = Interlocked.Exchange(ref services, null);
        if (provider is not null)
        {
            await provider.DisposeAsync();
        }
    }
}
