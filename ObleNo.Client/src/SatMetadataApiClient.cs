/*
 * Uploads SAT metadata as one JSON POST through the shared transport; the reply body comes back
 * untyped.
 */
using ObleNo.Application.Tools;
using ObleNo.Contracts;

namespace ObleNo.Client;

public sealed class SatMetadataApiClient(IconApiTransport transport) : ISatMetadataApiClient
{
    public Task<ApiReply<object>> UploadAsync(SatMetadataUploadRequest request, CancellationToken ct) => transport.SendAsync<SatMetadataUploadRequest, ApiReply<object>>(HttpMethod.Post, "MetadataSAT/MetadataSATC", request, ct);
}
