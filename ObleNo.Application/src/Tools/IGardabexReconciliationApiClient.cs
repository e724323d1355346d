/*
 * Declares the server calls for reconciliation. It loads parameter rows, queries the
 * reconciliation data and imports data, each with its own request type. Every result is wrapped in
 * an ApiReply that must be checked before use.
 */
using ObleNo.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Tools
{
    public interface IGardabexReconciliationApiClient
    {
        Task<ApiReply<List<GardabexReconciliationParameter>>> LoadParametersAsync(GardabexParametersRequest request, CancellationToken ct);
        Task<ApiReply<GardabexReconciliationData>> QueryAsync(GardabexQueryRequest request, CancellationToken ct);
        Task<ApiReply<object>> ImportAsync(GardabexImportRequest request, CancellationToken ct);
    }
}
