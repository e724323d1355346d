/*
 * Sends one CFDI UUID lookup through the registered API client, answered by a handler whose reply
 * each test chooses, and checks how each failure surfaces as IconApiException. Build registers the
 * session and the client, puts the handler under every named client, validates the container and
 * starts a session, so each request goes out signed in. Search is the single call every test
 * makes. The tests differ only in the reply: a 401, a 503, a JSON body with no object in it, or no
 * reply before the timeout.
 */
using System.Net;
using CalnoTia.Objetos.Licencias;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Client;
using ObleNo.Contracts;

namespace ObleNo.Tests;

/// <summary>
/// Error paths of IconApiTransport, reached through a client that AddObleNoClient registers as
/// App.xaml.cs does. Only the primary HTTP handler is replaced, by one that answers as each test
/// asks; the base address stays HTTPS.
/// </summary>
public sealed class ClientTests
{
    /// <summary>
    /// Each call builds its own provider, so a session cleared by one test never reaches another.
    /// </summary>
    private static ServiceProvider Build(Func<CancellationToken, Task<HttpResponseMessage>> answer)
    {
        var services = new ServiceCollection();
        services.AddSingleton<DesktopSession>();
        // With TimeoutSeconds = 1, the timeout test ends after about one second.
        services.AddObleNoClient(new IconApiOptions { BaseUrl = "https://api.oblenotest.example/api/", TimeoutSeconds = 1 });
        // ConfigureAll applies to every named HttpClientFactoryOptions, so the handler is replaced
        // whichever client name AddObleNoClient uses.
        services.ConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(builder => builder.PrimaryHandler = new AnswerHandler(answer)));
        // ValidateOnBuild checks here that every registered service can be constructed, so a
        // wiring error fails in Build rather than inside a test.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
        // The session's device "equipo-1" is the same one that the lookup request sends.
        provider.GetRequiredService<DesktopSession>().Start("CUENTA", "usuario", "equipo-1", DateTime.Today.AddDays(30), [new Taxpayer(7, "AAA010101AAA", "Contribuyente Uno")], new oInstancia());
        return provider;
    }

    private static Task<ApiReply<List<CalnoTia.VisorCFDI.oVisorCfdiCancelados>>> Search(ServiceProvider services) =>
        services.GetRequiredService<ICfdiApiClient>().SearchUuidAsync(new UuidRequest("equipo-1", "AAA010101AAA", "UUID-1"), default);

    /// <summary>
    /// The default body "{}" is a JSON object, so only the status code decides the outcome.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string json = "{}") =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Unauthorized_reply_clears_the_session()
    {
        using var services = Build(_ => Task.FromResult(Reply(HttpStatusCode.Unauthorized)));

        var error = await Assert.ThrowsAsync<IconApiException>(() => Search(services));

        Assert.True(error.IsUnauthorized);
        Assert.Equal("La API rechazó la autorización de la operación.", error.Message);
        // After a 401 the session is signed out, while after the 503 below it stays authenticated.
        Assert.False(services.GetRequiredService<DesktopSession>().IsAuthenticated);
    }

    [Fact]
    public async Task Other_failed_status_reports_its_code_and_keeps_the_session()
    {
        using var services = Build(_ => Task.FromResult(Reply(HttpStatusCode.ServiceUnavailable)));

        var error = await Assert.ThrowsAsync<IconApiException>(() => Search(services));

        Assert.Equal("La API no pudo completar la operación (HTTP 503).", error.Message);
        Assert.IsAssignableFrom<ObleNo.Application.RemoteServiceException>(error);
        Assert.True(services.GetRequiredService<DesktopSession>().IsAuthenticated);
    }

    [Fact]
    public async Task Json_null_body_is_reported_as_an_empty_reply()
    {
        // The body parses as JSON but holds no object, and the client reports that as an empty
        // reply.
        using var services = Build(_ => Task.FromResult(Reply(HttpStatusCode.OK, "null")));

        var error = await Assert.ThrowsAsync<IconApiException>(() => Search(services));

        Assert.Equal("La API devolvió una respuesta vacía.", error.Message);
    }

    [Fact]
    public async Task Timeout_is_reported_as_a_timeout()
    {
        // The delay never completes on its own. It ends only when the token given to the handler
        // is cancelled, which the client's 1-second timeout does.
        using var services = Build(async ct => { await Task.Delay(Timeout.Infinite, ct); return Reply(HttpStatusCode.OK); });

        var error = await Assert.ThrowsAsync<IconApiException>(() => Search(services));

        Assert.Equal("La API excedió el tiempo de espera.", error.Message);
        // The cancellation caused by the timeout is kept as the inner exception.
        Assert.IsAssignableFrom<OperationCanceledException>(error.InnerException);
    }

    /// <summary>
    /// The primary handler under the factory's pipeline; it answers every request with the
    /// test's reply.
    /// </summary>
    private sealed class AnswerHandler(Func<CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The request itself is ignored; only the token reaches the test's answer.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(ct);
    }
}
