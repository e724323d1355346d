/*
 * Registers the API client layer in a service collection. A typed HttpClient for IconApiTransport,
 * configured from the options, serves every client registered with a plain AddTransient. Clients
 * that need their own timeout get a named HttpClient and a transport built by hand around it.
 * Every client that uses the options base address also sends a JSON Accept header and uses a
 * primary handler with automatic redirects and cookies turned off. DesktopSession and
 * IReportFileService must be registered elsewhere, or the factory-built clients throw when
 * resolved.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.Application.Notifications;
using ObleNo.Application.Support;
using ObleNo.Application.Taxpayers;
using ObleNo.Application.Tools;
using Microsoft.Extensions.DependencyInjection;

namespace ObleNo.Client
{
    public static class DependencyInjection
    {
        /// <summary>
        /// Options are read only here; the base address and timeout are captured into locals, so
        /// later changes to the options object do not reach the configure delegates.
        /// </summary>
        public static IServiceCollection AddObleNoClient(this IServiceCollection services, IconApiOptions options)
        {
            // This runs before the timeout check, so any exception from GetBaseAddress is thrown
            // first. The same Uri is reused by every client below except the assets client.
            var baseAddress = options.GetBaseAddress();
            // Accepts 1 to 7200 seconds inclusive: 0 or 7201 throws, while 30 gives a 30-second
            // timeout. The exception names the options parameter, not the property.
            if (options.TimeoutSeconds < 1 || options.TimeoutSeconds > 7200)
            {
                throw new ArgumentOutOfRangeException(nameof(options));
            }

            var timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
            // This typed client backs every plain AddTransient registration whose client needs a
            // transport, so all of those share the options timeout; a per-call CancellationToken
            // can still end a request earlier.
            services.AddHttpClient<IconApiTransport>(client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = timeout;
                // The configure delegate runs for each client the factory creates, so each new
                // client gets exactly one Accept entry.
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddTransient<IUsuarioApiClient, UsuarioApiClient>();
            services.AddTransient<ICfdiApiClient, CfdiApiClient>();
            services.AddTransient<ICfdiExplorerApiClient, CfdiExplorerApiClient>();
            services.AddTransient<ICfdiStatusApiClient, CfdiStatusApiClient>();
            services.AddTransient<IFiscalPreCloseApiClient, FiscalPreCloseApiClient>();
            services.AddTransient<IDiotApiClient, DiotApiClient>();
            services.AddTransient<IFiscalViewerApiClient, FiscalViewerApiClient>();
            services.AddTransient<IDashboardApiClient, DashboardApiClient>();
            services.AddTransient<IRelatedDocumentsApiClient, RelatedDocumentsApiClient>();
            services.AddTransient<IPpdApiClient, PpdApiClient>();
            services.AddTransient<INonconformingApiClient, NonconformingApiClient>();
            services.AddTransient<IIncomeApiClient, IncomeApiClient>();
            services.AddTransient<IExpenseApiClient, ExpenseApiClient>();
            services.AddTransient<IPaymentApiClient, PaymentApiClient>();
            services.AddTransient<ITransferredTaxesApiClient, TransferredTaxesApiClient>();
            services.AddTransient<IRetainedTaxesApiClient, RetainedTaxesApiClient>();
            // From here on, named clients give specific calls fixed timeouts that do not depend on
            // the options value: 20 minutes here and for SatDownload, 10 for MetadataSat, XmlSync
            // and GardabexReconciliation, and 5 for Payroll.
            services.AddHttpClient("ObleNo.WsSat", client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = TimeSpan.FromMinutes(20);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            // The transport is built by hand so that it wraps the named client instead of the
            // typed one; DesktopSession comes from the container.
            services.AddTransient<IWsSatApiClient>(sp => new WsSatApiClient(new IconApiTransport(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.WsSat"), sp.GetRequiredService<DesktopSession>())));
            services.AddHttpClient("ObleNo.SatDownload", client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = TimeSpan.FromMinutes(20);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddTransient<ISatDownloadApiClient>(sp =>
            {
                var client = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.SatDownload");
                var session = sp.GetRequiredService<DesktopSession>();
                // The same HttpClient and session go both into the transport and straight into
                // SatDownloadApiClient, so both paths share one client, one 20-minute timeout and
                // one session.
                return new SatDownloadApiClient(new IconApiTransport(client, session), client, session);
            });
            services.AddHttpClient("ObleNo.MetadataSat", client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = TimeSpan.FromMinutes(10);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddTransient<ISatMetadataApiClient>(sp => new SatMetadataApiClient(new IconApiTransport(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.MetadataSat"), sp.GetRequiredService<DesktopSession>())));
            services.AddHttpClient("ObleNo.XmlSync", client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = TimeSpan.FromMinutes(10);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddTransient<IXmlSynchronizationApiClient>(sp => new XmlSynchronizationApiClient(new IconApiTransport(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.XmlSync"), sp.GetRequiredService<DesktopSession>())));
            services.AddHttpClient("ObleNo.GardabexReconciliation", client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = TimeSpan.FromMinutes(10);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddTransient<IGardabexReconciliationApiClient>(sp => new GardabexReconciliationApiClient(new IconApiTransport(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.GardabexReconciliation"), sp.GetRequiredService<DesktopSession>())));
            // Only this client uses a fixed external base address, a 2-minute timeout, no Accept
            // header and the factory's default primary handler, so redirects and cookies are not
            // turned off for it.
            services.AddHttpClient("ObleNo.GardabexAssets", client =>
            {
                client.BaseAddress = new Uri("https://www.vendor-assets.example/templates/");
                client.Timeout = TimeSpan.FromMinutes(2);
            });
            // GardabexTemplateService receives a raw HttpClient rather than a transport, along
            // with IReportFileService from the container.
            services.AddTransient<IGardabexTemplateService>(sp => new GardabexTemplateService(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.GardabexAssets"), sp.GetRequiredService<IReportFileService>()));
            services.AddHttpClient("ObleNo.Payroll", client =>
            {
                client.BaseAddress = baseAddress;
                client.Timeout = TimeSpan.FromMinutes(5);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            }).ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
            services.AddTransient<IPayrollApiClient>(sp => new PayrollApiClient(new IconApiTransport(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ObleNo.Payroll"), sp.GetRequiredService<DesktopSession>())));
            // These four go back to the typed transport and so use the options timeout.
            services.AddTransient<IDocumentApiClient, DocumentApiClient>();
            services.AddTransient<IContribuyenteApiClient, ContribuyenteApiClient>();
            services.AddTransient<INotificationApiClient, NotificationApiClient>();
            services.AddTransient<ISupportApiClient, SupportApiClient>();
            // Returns the same collection so that registrations can be chained.
            return services;
        }
    }
}
