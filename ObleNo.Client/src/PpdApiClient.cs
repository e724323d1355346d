/*
 * Offers the two POST calls of the PPD income endpoints, a parameters lookup and a query. Both
 * send JSON through the shared transport, which checks the status and maps failures.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Client;

public sealed class PpdApiClient(IconApiTransport transport) : IPpdApiClient
{
    public Task<ApiReply<olstVisorSATIngresosPpdP>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<olstVisorSATIngresosPpdP>>(HttpMethod.Post, "VisorCFDIIngresosPPD/CfdiIngresosPPDP", request, ct);

    public Task<ApiReply<lstVisorSATIngresosPpdR>> QueryAsync(PpdRequest request, CancellationToken ct) => transport.SendAsync<PpdRequest, ApiReply<lstVisorSATIngresosPpdR>>(HttpMethod.Post, "VisorCFDIIngresosPPD/CfdiIngresosPPDR", request, ct);
}
