/*
 * Declares the server calls for web-service download requests: list existing request rows for a
 * query, create a request and process one, each wrapped in an ApiReply.
 */
using ObleNo.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Downloads
{
    public interface IWsSatApiClient
    {
        Task<ApiReply<List<WsSatRequestRow>>> ListAsync(WsSatQueryRequest request, CancellationToken ct);
        Task<ApiReply<object>> CreateAsync(WsSatCreateRequest request, CancellationToken ct);
        Task<ApiReply<object>> ProcessAsync(WsSatProcessRequest request, CancellationToken ct);
    }
}
