/*
 * Client for the "WsSAT/" request endpoints, all sent by POST through the shared transport.
 * Listing returns typed rows, while creating and processing return ApiReply<object>, which leaves
 * the reply payload untyped for callers.
 */
using System.Net.Http;
using ObleNo.Application.Downloads;
using ObleNo.Contracts;

namespace ObleNo.Client;
public sealed class WsSatApiClient(IconApiTransport transport) : IWsSatApiClient {
 public Task<ApiReply<List<WsSatRequestRow>>> ListAsync(WsSatQueryRequest request, CancellationToken ct) => transport.SendAsync<WsSatQueryRequest,ApiReply<List<WsSatRequestRow>>>(HttpMethod.Post,"WsSAT/SolicitudesR",request,ct);
 public Task<ApiReply<object>> CreateAsync(WsSatCreateRequest request, CancellationToken ct) => transport.SendAsync<WsSatCreateRequest,ApiReply<object>>(HttpMethod.Post,"WsSAT/SolicitudesC",request,ct);
 public Task<ApiReply<object>> ProcessAsync(WsSatProcessRequest request, CancellationToken ct) => transport.SendAsync<WsSatProcessRequest,ApiReply<object>>(HttpMethod.Post,"WsSAT/SolicitudesV",request,ct);
}
