/*
 * Covers two pairs of POST calls through the shared transport, one pair for duplicates and one for
 * EFOS. In each pair, a parameters call takes a FiscalParametersRequest and returns a list, and a
 * results call takes its own request type and returns a lst collection type.
 */
using System.Collections.Generic;
using CalnoTia.Objetos.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class FiscalViewerApiClient : IFiscalViewerApiClient
    {
        private readonly IconApiTransport _transport;

        public FiscalViewerApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        public Task<ApiReply<List<oVisorDuplicadosP>>> DuplicateParametersAsync(FiscalParametersRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<FiscalParametersRequest, ApiReply<List<oVisorDuplicadosP>>>(HttpMethod.Post, "VisorDuplicados/CfdiDuplicadosP", request, ct);
        }

        /// <summary>
        /// DuplicateRequest is separate from EfosRequest, so the two results calls take different
        /// inputs even though their parameter calls share one request type.
        /// </summary>
        public Task<ApiReply<lstVisorDuplicados>> DuplicatesAsync(DuplicateRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<DuplicateRequest, ApiReply<lstVisorDuplicados>>(HttpMethod.Post, "VisorDuplicados/CfdiDuplicadosR", request, ct);
        }

        public Task<ApiReply<List<oVisorEfosP>>> EfosParametersAsync(FiscalParametersRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<FiscalParametersRequest, ApiReply<List<oVisorEfosP>>>(HttpMethod.Post, "VisorEFOS/CfdiEFOSP", request, ct);
        }

        public Task<ApiReply<lstVisorEfos>> EfosAsync(EfosRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<EfosRequest, ApiReply<lstVisorEfos>>(HttpMethod.Post, "VisorEFOS/CfdiEFOSR", request, ct);
        }
    }
}
