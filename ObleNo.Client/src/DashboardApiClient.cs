/*
 * Makes two POSTs to the Dash endpoints through the shared transport: ParametersAsync returns
 * lstVisorDashP for a FiscalParametersRequest, and QueryAsync returns lstVisorDashR for a
 * DashboardRequest.
 */
using CalnoTia.Objetos.Dash;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class DashboardApiClient : IDashboardApiClient
    {
        private readonly IconApiTransport _transport;

        public DashboardApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// FiscalParametersRequest is the same request type used by the expense and fiscal-viewer
        /// parameter calls.
        /// </summary>
        public Task<ApiReply<lstVisorDashP>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<FiscalParametersRequest, ApiReply<lstVisorDashP>>(HttpMethod.Post, "Dash/DashP", request, ct);
        }

        public Task<ApiReply<lstVisorDashR>> QueryAsync(DashboardRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<DashboardRequest, ApiReply<lstVisorDashR>>(HttpMethod.Post, "Dash/DashR", request, ct);
        }
    }
}
