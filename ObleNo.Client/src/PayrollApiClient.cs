/*
 * Provides the payroll viewer's two POST calls, one for parameter data and one for the query
 * itself. Each sends its request as JSON through the shared transport and returns the typed
 * ApiReply.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Client;

public sealed class PayrollApiClient(IconApiTransport transport) : IPayrollApiClient
{
    public Task<ApiReply<olstVisorSATNominasP>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<olstVisorSATNominasP>>(HttpMethod.Post, "VisorSATNominas/SATNominasP", request, ct);

    public Task<ApiReply<lstVisorSATNominasR>> QueryAsync(PayrollRequest request, CancellationToken ct) => transport.SendAsync<PayrollRequest, ApiReply<lstVisorSATNominasR>>(HttpMethod.Post, "VisorSATNominas/SATNominasR", request, ct);
}
