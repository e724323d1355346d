// Stands in for the vendor's HTTPS API (Api:BaseUrl, routes under /api/), and later for the two SAT
// portals and the template host (www.vendor-assets.example/templates/): one ASP.NET Core app serving
// HTTPS on this machine. Every answer is computed from its CFDI store (the XML of data/ plus
// data/estado.json) and the request; the licence routes always refuse.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using StandIn.Api;
using StandIn.Store;

namespace StandIn;

public static class StandInHost
{
    public const string DefaultCertificate = "/usr/local/share/obleno-standin/standin.pfx";

    /// <summary>
    /// Starts the stand-in on url (e.g. https://127.0.0.1:5443; port 0 picks a free one, read it from
    /// app.Urls) with the data folder given, or the data/ folder beside the program.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url, string? dataFolder = null, string[]? args = null)
    {
        var app = Build(args ?? [], url, dataFolder);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Build(string[] args, string? url = null, string? dataFolder = null)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var certificate = Environment.GetEnvironmentVariable("STANDIN_CERT") is { Length: > 0 } path ? path : DefaultCertificate;
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h =>
        {
            if (File.Exists(certificate)) h.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile(certificate, "");
        }));
        url ??= builder.Configuration["urls"] is { Length: > 0 } configured ? configured : "https://127.0.0.1:443";
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
            o.SerializerOptions.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        });
        builder.Services.AddSingleton(new CfdiStore(dataFolder ?? Path.Combine(AppContext.BaseDirectory, "data")));
        var app = builder.Build();
        var api = app.MapGroup("/api");
        Licencias.Map(api);
        Viewers.Map(api);
        Fiscal.Map(api);
        Taxes.Map(api);
        Explorer.Map(api);
        Services.Map(api);
        Writes.Map(api);
        WsSatRequests.Map(api);
        Gardabex.Map(api, app);
        Updates.Map(app);
        Sat.SatPortal.Map(app);
        return app;
    }
}

public static class Program
{
    public static Task Main(string[] args) => StandInHost.Build(args).RunAsync();
}
