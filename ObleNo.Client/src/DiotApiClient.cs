/*
 * Makes four POST calls through the shared transport: a parameters lookup, a query and a generate
 * call that both return lists of DiotRow, and an update whose reply has no typed result.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class DiotApiClient : IDiotApiClient
    {
        private readonly IconApiTransport _transport;

        public DiotApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// Uses the same path, request and reply types as CfdiStatusApiClient.ParametersAsync.
        /// </summary>
        public Task<ApiReply<CfdiStatusParameters>> ParametersAsync(CfdiStatusParametersRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<CfdiStatusParametersRequest, ApiReply<CfdiStatusParameters>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiEstatusP", request, ct);
        }

        public Task<ApiReply<List<DiotRow>>> QueryAsync(DiotRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<DiotRequest, ApiReply<List<DiotRow>>>(HttpMethod.Post, "DIOT/DIOTr", request, ct);
        }

        /// <summary>
        /// Takes a DiotGenerateRequest but returns the same DiotRow list shape as QueryAsync.
        /// </summary>
        public Task<ApiReply<List<DiotRow>>> GenerateAsync(DiotGenerateRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<DiotGenerateRequest, ApiReply<List<DiotRow>>>(HttpMethod.Post, "DIOT/DIOTc", request, ct);
        }

        /// <summary>
        /// The reply is ApiReply&lt;object&gt;, so callers get no typed data back from an update.
        /// </summary>
        public Task<ApiReply<object>> UpdateAsync(DiotUpdateRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<DiotUpdateRequest, ApiReply<object>>(HttpMethod.Post, "DIOT/DIOTu", request, ct);
        }
    }
}
