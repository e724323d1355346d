/*
 * Provides the payment viewer's parameters call and query call. Both post JSON through the shared
 * transport and return its deserialized ApiReply, with failures already mapped to API exceptions.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Client;

public sealed class PaymentApiClient(IconApiTransport transport) : IPaymentApiClient
{
    public Task<ApiReply<olstVisorSATPagos>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<olstVisorSATPagos>>(HttpMethod.Post, "VisorSATPagos/SATPagosP", request, ct);

    public Task<ApiReply<lstVisorSATPagosR>> QueryAsync(PaymentRequest request, CancellationToken ct) => transport.SendAsync<PaymentRequest, ApiReply<lstVisorSATPagosR>>(HttpMethod.Post, "VisorSATPagos/SATPagosR", request, ct);
}
