/*
 * Offers two POST lookups through the shared transport. One sends a UuidRequest and reads a
 * CfdiInfoFiscalUUIDResultado, and the other sends a CfdiHistoryRequest and reads a
 * HistorialRfcResultado, each wrapped in an ApiReply.
 */
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class CfdiExplorerApiClient : ICfdiExplorerApiClient
    {
        private readonly IconApiTransport _transport;

        public CfdiExplorerApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// This uses the same UuidRequest type as CfdiApiClient.SearchUuidAsync, but with a
        /// different endpoint and reply shape, so the same request object can feed either call.
        /// </summary>
        public Task<ApiReply<CfdiInfoFiscalUUIDResultado>> SearchFiscalUuidAsync(UuidRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<UuidRequest, ApiReply<CfdiInfoFiscalUUIDResultado>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiBuscarInfoFiscalUUID", request, ct);
        }

        public Task<ApiReply<HistorialRfcResultado>> SearchRfcHistoryAsync(CfdiHistoryRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<CfdiHistoryRequest, ApiReply<HistorialRfcResultado>>(HttpMethod.Post, "VisorCfdiEstatus/CfdiHistorialPorRFC", request, ct);
        }
    }
}
