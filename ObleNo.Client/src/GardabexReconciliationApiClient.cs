/*
 * Wraps three POST endpoints of one reconciliation controller: loading parameters, running the
 * query and importing data. Each serializes its request as JSON through the shared transport,
 * which also checks the status and maps failures.
 */
using ObleNo.Application.Tools;
using ObleNo.Contracts;

namespace ObleNo.Client;

public sealed class GardabexReconciliationApiClient(IconApiTransport transport) : IGardabexReconciliationApiClient
{
    public Task<ApiReply<List<GardabexReconciliationParameter>>> LoadParametersAsync(GardabexParametersRequest request, CancellationToken ct) => transport.SendAsync<GardabexParametersRequest, ApiReply<List<GardabexReconciliationParameter>>>(HttpMethod.Post, "GARDABEXConciliacionVtasContaSAT/GARDABEXConciliacionVtasContaSATP", request, ct);
    public Task<ApiReply<GardabexReconciliationData>> QueryAsync(GardabexQueryRequest request, CancellationToken ct) => transport.SendAsync<GardabexQueryRequest, ApiReply<GardabexReconciliationData>>(HttpMethod.Post, "GARDABEXConciliacionVtasContaSAT/GARDABEXConciliacionVtasContaSATR", request, ct);
    /// <summary>
    /// The import reply is deserialized as object, so any data it carries stays untyped.
    /// </summary>
    public Task<ApiReply<object>> ImportAsync(GardabexImportRequest request, CancellationToken ct) => transport.SendAsync<GardabexImportRequest, ApiReply<object>>(HttpMethod.Post, "GARDABEXConciliacionVtasContaSAT/GARDABEXConciliacionVtasContaSATC", request, ct);
}
