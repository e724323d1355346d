/*
 * Declares the income API client: a parameters call and a query taking an IncomeRequest.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public interface IIncomeApiClient
{
    Task<ApiReply<olstVisorSATIngresos>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorSATIngresosR>> QueryAsync(IncomeRequest request, CancellationToken ct);
}
