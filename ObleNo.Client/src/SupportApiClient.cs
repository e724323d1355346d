/*
 * Sends a support mail request as one JSON POST through the shared transport and returns its
 * untyped reply.
 */
using ObleNo.Application.Support;
using ObleNo.Contracts;
using ObleNo.Contracts.Support;

namespace ObleNo.Client;

public sealed class SupportApiClient(IconApiTransport transport) : ISupportApiClient
{
    public Task<ApiReply<object>> SendAsync(SupportMailRequest request, CancellationToken ct) => transport.SendAsync<SupportMailRequest, ApiReply<object>>(HttpMethod.Post, "Mail/soporte", request, ct);
}
