/*
 * Sends API calls through a shared HttpClient and turns HTTP, timeout, connection and JSON
 * failures into one exception type that carries the status code when there is one. Both public
 * senders validate the relative path, build a request and hand it to a common core. The core
 * checks the status, clears the desktop session on 401 and deserializes the JSON body. A
 * cancellation requested by the caller propagates unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ObleNo.Application.Access;

namespace ObleNo.Client;

public sealed class IconApiException(string message, HttpStatusCode? statusCode = null, Exception? inner = null) : ObleNo.Application.RemoteServiceException(message, inner)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
    /// <summary>
    /// Lets callers detect a 401 without comparing status codes themselves.
    /// </summary>
    public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
}

public sealed class IconApiTransport
{
    private readonly HttpClient _http;
    private readonly DesktopSession? _session;

    public IconApiTransport(HttpClient http, DesktopSession? session = null)
    {
        _http = http;
        _session = session;
    }

    public async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string relativePath, TRequest payload, CancellationToken cancellationToken = default)
    {
        ValidatePath(relativePath);
        using var request = new HttpRequestMessage(method, relativePath) { Content = JsonContent.Create(payload) };
        return await SendCoreAsync<TResponse>(request, cancellationToken);
    }

    public async Task<TResponse> GetAsync<TResponse>(string relativePath, IReadOnlyDictionary<string, string> query, CancellationToken cancellationToken = default)
    {
        ValidatePath(relativePath);
        // Keys and values are percent-encoded and joined with '&'; e.g. {a: "x y"} gives
        // "a=x%20y", and an empty dictionary adds no '?'.
        var suffix = string.Join("&", query.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
        using var request = new HttpRequestMessage(HttpMethod.Get, suffix.Length == 0 ? relativePath : relativePath + "?" + suffix);
        return await SendCoreAsync<TResponse>(request, cancellationToken);
    }

    private async Task<TResponse> SendCoreAsync<TResponse>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseContentRead buffers the whole body before returning, so the client's timeout
            // also covers the download.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The session is cleared only if one was supplied at construction.
                if (response.StatusCode == HttpStatusCode.Unauthorized) _session?.Clear();
                throw new IconApiException(response.StatusCode == HttpStatusCode.Unauthorized ? "La API rechazó la autorización de la operación." : $"La API no pudo completar la operación (HTTP {(int)response.StatusCode}).", response.StatusCode);
            }
            // A JSON null body deserializes to null and is reported as an empty response instead
            // of being returned.
            return await response.Content.ReadFromJsonAsync<TResponse>(cancellationToken)
                ?? throw new IconApiException("La API devolvió una respuesta vacía.");
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation; the filter separates that case
            // from a cancellation of the caller's token, which is rethrown as is.
            throw new IconApiException("La API excedió el tiempo de espera.", inner: ex);
        }
        catch (HttpRequestException ex)
        {
            throw new IconApiException("No se pudo conectar con la API de ObleNo.", inner: ex);
        }
        catch (JsonException ex)
        {
            throw new IconApiException("La API devolvió un formato de respuesta inesperado.", inner: ex);
        }
    }

    private static void ValidatePath(string relativePath)
    {
        // Rejects leading slashes, schemes, backslashes, parent segments, pre-encoded characters
        // and embedded queries, so the path resolves beneath the base address; e.g. "../x" or "/x"
        // throws.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.StartsWith('/') || relativePath.Contains(':') || relativePath.Contains('\\') || relativePath.Contains("..") || relativePath.Contains('%') || relativePath.Contains('?'))
            throw new ArgumentException("Se requiere una ruta relativa de la API sin navegación de directorios.", nameof(relativePath));
    }
}
