/*
 * Wraps a single POST call: a UuidRequest goes through the injected transport to
 * VisorCfdiEstatus/CfdiEstatusBusquedaR, and the reply comes back typed as a list of
 * oVisorCfdiCancelados.
 */
using System.Collections.Generic;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class CfdiApiClient : ICfdiApiClient
    {
        private readonly IconApiTransport _transport;

        public CfdiApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        public Task<ApiReply<List<oVisorCfdiCancelados>>> SearchUuidAsync(UuidRequest request, CancellationToken ct)
        {
            // Only the verb, path and reply type are chosen here; the caller's token passes
            // through unchanged.
            return _transport.SendAsync<UuidRequest, ApiReply<List<oVisorCfdiCancelados>>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiEstatusBusquedaR", request, ct);
        }
    }
}
