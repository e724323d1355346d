/*
 * Makes three POST calls against the VisorCfdiEstatus endpoints through one transport: a
 * parameters call that returns CfdiStatusParameters, and two queries that take the same
 * CfdiStatusRequest and return lists of oVisorCfdiCancelados.
 */
using System.Collections.Generic;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class CfdiStatusApiClient : ICfdiStatusApiClient
    {
        private readonly IconApiTransport _transport;

        public CfdiStatusApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        public Task<ApiReply<CfdiStatusParameters>> ParametersAsync(CfdiStatusParametersRequest request, CancellationToken ct)
        {
            // DiotApiClient.ParametersAsync posts to this same path with the same request and
            // reply types, so a change to this endpoint affects both clients.
            return _transport.SendAsync<CfdiStatusParametersRequest, ApiReply<CfdiStatusParameters>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiEstatusP", request, ct);
        }

        public Task<ApiReply<List<oVisorCfdiCancelados>>> QueryAsync(CfdiStatusRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<CfdiStatusRequest, ApiReply<List<oVisorCfdiCancelados>>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiEstatusR", request, ct);
        }

        /// <summary>
        /// Differs from QueryAsync only in the endpoint path; the request and reply types are
        /// identical.
        /// </summary>
        public Task<ApiReply<List<oVisorCfdiCancelados>>> QueryPendientesAsync(CfdiStatusRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<CfdiStatusRequest, ApiReply<List<oVisorCfdiCancelados>>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiEstatusPendientesDescargaR", request, ct);
        }
    }
}
