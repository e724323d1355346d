/*
 * Serves the server side of document downloads: filtering duplicates, uploading each XML file and
 * triggering a processing call on the uploaded files. The JSON calls go through the shared
 * transport. The upload posts multipart form data on the HttpClient directly and maps its own
 * status codes and errors the way the transport does.
 */
using System.Net;
using System.Net.Http.Headers;
using ObleNo.Application.Access;
using ObleNo.Application.Downloads;
using ObleNo.Contracts;

namespace ObleNo.Client;

public sealed class SatDownloadApiClient(IconApiTransport transport, HttpClient http, DesktopSession session) : ISatDownloadApiClient
{
    public Task<ApiReply<List<SatPortalDocument>>> RemoveDuplicatesAsync(SatDuplicateRequest request, CancellationToken ct) => transport.SendAsync<SatDuplicateRequest, ApiReply<List<SatPortalDocument>>>(HttpMethod.Post, "CfdiXml/ValidarNoDuplicados", request, ct);
    /// <summary>
    /// Uses the same endpoint and types as RemoveDuplicatesAsync, so retention documents are
    /// filtered exactly like regular ones.
    /// </summary>
    public Task<ApiReply<List<SatPortalDocument>>> RemoveRetentionDuplicatesAsync(SatDuplicateRequest request, CancellationToken ct) => transport.SendAsync<SatDuplicateRequest, ApiReply<List<SatPortalDocument>>>(HttpMethod.Post, "CfdiXml/ValidarNoDuplicados", request, ct);

    public async Task UploadAsync(string uuid, string rfc, string direction, string portal, byte[] xml, CancellationToken ct)
    {
        // Each value is percent-encoded, so characters such as '&' or spaces stay inside their own
        // parameter.
        var query = $"UUID={Uri.EscapeDataString(uuid)}&rfcContribuyente={Uri.EscapeDataString(rfc)}&tipoConsulta={Uri.EscapeDataString(direction)}&portal={Uri.EscapeDataString(portal)}";
        using var content = new MultipartFormDataContent();
        using var file = new ByteArrayContent(xml); file.Headers.ContentType = new MediaTypeHeaderValue("text/xml");
        // The part is named "file", typed text/xml and given the UUID plus ".xml" as its file
        // name.
        content.Add(file, "file", uuid + ".xml");
        try
        {
            // The transport only sends JSON or query requests, so this multipart post uses the
            // HttpClient, and the path resolves against the client's base address.
            using var response = await http.PostAsync("Upload/uploadXmlCloud?" + query, content, ct);
            // A 409 Conflict returns without error, so the caller treats it like a successful
            // upload.
            if (response.StatusCode == HttpStatusCode.Conflict) return;
            // As in the transport, a 401 clears the session before the exception is thrown.
            if (response.StatusCode == HttpStatusCode.Unauthorized) { session.Clear(); throw new ObleNo.Client.IconApiException("La API rechazó la autorización de la operación.", response.StatusCode); }
            if (!response.IsSuccessStatusCode) throw new ObleNo.Client.IconApiException($"La API no pudo cargar el XML {uuid} (HTTP {(int)response.StatusCode}).", response.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ObleNo.Client.IconApiException("La carga del XML excedió el tiempo de espera."); }
        catch (HttpRequestException ex) { throw new ObleNo.Client.IconApiException("No se pudo conectar con la API para cargar el XML.", inner: ex); }
    }

    /// <summary>
    /// The processing reply is deserialized as object, so no typed result comes back.
    /// </summary>
    public Task<ApiReply<object>> ProcessAsync(SatProcessRequest request, CancellationToken ct) => transport.SendAsync<SatProcessRequest, ApiReply<object>>(HttpMethod.Post, "CfdiXml/LeerArchivosCloud", request, ct);
}
