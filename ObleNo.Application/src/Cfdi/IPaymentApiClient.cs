/*
 * Declares the payment API client: a parameters call and a query taking a PaymentRequest.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public interface IPaymentApiClient
{
    Task<ApiReply<olstVisorSATPagos>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorSATPagosR>> QueryAsync(PaymentRequest request, CancellationToken ct);
}
