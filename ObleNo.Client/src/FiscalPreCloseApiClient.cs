/*
 * Posts a FiscalPreCloseApiRequest to the VisorCierreFiscal endpoints, once for parameters and
 * once for data, both through the shared transport.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class FiscalPreCloseApiClient : IFiscalPreCloseApiClient
    {
        private readonly IconApiTransport _transport;

        public FiscalPreCloseApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// The same request type feeds both calls, so one request object can serve ParametersAsync
        /// and then QueryAsync. The parameter reply reuses CfdiStatusParameters from the CFDI
        /// status and DIOT clients.
        /// </summary>
        public Task<ApiReply<CfdiStatusParameters>> ParametersAsync(FiscalPreCloseApiRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<FiscalPreCloseApiRequest, ApiReply<CfdiStatusParameters>>(HttpMethod.Post, "VisorCierreFiscal/VisorCierreFiscalP", request, ct);
        }

        public Task<ApiReply<FiscalPreCloseApiData>> QueryAsync(FiscalPreCloseApiRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<FiscalPreCloseApiRequest, ApiReply<FiscalPreCloseApiData>>(HttpMethod.Post, "VisorCierreFiscal/VisorCierreFiscalR", request, ct);
        }
    }
}
