/*
 * Exposes the two POST calls of the income viewer: one fetches parameter data for a fiscal request
 * and one runs the income query. Both go through the shared transport, which handles JSON, status
 * checks and error mapping.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Client;

public sealed class IncomeApiClient(IconApiTransport transport) : IIncomeApiClient
{
    public Task<ApiReply<olstVisorSATIngresos>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<olstVisorSATIngresos>>(HttpMethod.Post, "VisorSATIngresos/SATIngresosP", request, ct);

    public Task<ApiReply<lstVisorSATIngresosR>> QueryAsync(IncomeRequest request, CancellationToken ct) => transport.SendAsync<IncomeRequest, ApiReply<lstVisorSATIngresosR>>(HttpMethod.Post, "VisorSATIngresos/SATIngresosR", request, ct);
}
