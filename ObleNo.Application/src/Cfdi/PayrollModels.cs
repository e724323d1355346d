/*
 * Declares the payroll API client, with parameter and query calls, and a writer that turns payroll
 * detail rows and a taxpayer into analytical report bytes.
 */
using ObleNo.Contracts;
using ObleNo.Application.Access;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public interface IPayrollApiClient
{
    Task<ApiReply<olstVisorSATNominasP>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorSATNominasR>> QueryAsync(PayrollRequest request, CancellationToken ct);
}

public interface IPayrollAnalyticalWriter { byte[] Write(IReadOnlyList<olstVisorSATNominasD> rows, Taxpayer taxpayer, CancellationToken ct); }
