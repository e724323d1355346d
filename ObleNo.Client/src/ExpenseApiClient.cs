/*
 * Makes two POSTs to the VisorSATEgresos endpoints: ParametersAsync sends a
 * FiscalParametersRequest and reads olstVisorSATEgresos, and QueryAsync sends an ExpenseRequest
 * and reads lstVisorSATEgresosR.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class ExpenseApiClient : IExpenseApiClient
    {
        private readonly IconApiTransport _transport;

        public ExpenseApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// Shares FiscalParametersRequest with the dashboard and fiscal-viewer parameter calls, so
        /// a change to that type reaches all of them.
        /// </summary>
        public Task<ApiReply<olstVisorSATEgresos>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<FiscalParametersRequest, ApiReply<olstVisorSATEgresos>>(HttpMethod.Post, "VisorSATEgresos/SATEgresosP", request, ct);
        }

        public Task<ApiReply<lstVisorSATEgresosR>> QueryAsync(ExpenseRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<ExpenseRequest, ApiReply<lstVisorSATEgresosR>>(HttpMethod.Post, "VisorSATEgresos/SATEgresosR", request, ct);
        }
    }
}
