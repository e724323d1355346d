/*
 * Pairs a parameters call with a query call against the non-conforming CFDI endpoints, and each
 * returns a list wrapped in ApiReply. The shared transport serializes the requests as JSON, checks
 * the status and maps failures.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Client;

public sealed class NonconformingApiClient(IconApiTransport transport) : INonconformingApiClient
{
    public Task<ApiReply<List<oVisorCFDINoConformesGuiaSATP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<List<oVisorCFDINoConformesGuiaSATP>>>(HttpMethod.Post, "VisorCFDINoConformesGuiaSAT/CfdiNoConformesGuiaSATP", request, ct);

    public Task<ApiReply<List<oVisorCFDINoConformesGuiaSATR>>> QueryAsync(NonconformingRequest request, CancellationToken ct) => transport.SendAsync<NonconformingRequest, ApiReply<List<oVisorCFDINoConformesGuiaSATR>>>(HttpMethod.Post, "VisorCFDINoConformesGuiaSAT/CfdiNoConformesGuiaSATR", request, ct);
}
