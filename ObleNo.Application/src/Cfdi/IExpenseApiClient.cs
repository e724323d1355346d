/*
 * Declares the expense API client: a parameters call and a query taking an ExpenseRequest.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public interface IExpenseApiClient
{
    Task<ApiReply<olstVisorSATEgresos>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorSATEgresosR>> QueryAsync(ExpenseRequest request, CancellationToken ct);
}
