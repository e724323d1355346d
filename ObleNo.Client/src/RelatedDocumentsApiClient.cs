/*
 * Sends the two related-documents calls, parameters and query, as JSON POSTs through the shared
 * transport. Each returns a list wrapped in ApiReply; the transport checks the status and turns
 * failures into API exceptions.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Client;

public sealed class RelatedDocumentsApiClient(IconApiTransport transport) : IRelatedDocumentsApiClient
{
    public Task<ApiReply<List<oVisorCfdiDocumentosRelacionadosP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<List<oVisorCfdiDocumentosRelacionadosP>>>(HttpMethod.Post, "VisorCfdiDocumentosRelacionados/CfdiDocumentosRelacionadosP", request, ct);

    public Task<ApiReply<List<oVisorCfdiDocumentosRelacionados>>> QueryAsync(RelatedDocumentsRequest request, CancellationToken ct) => transport.SendAsync<RelatedDocumentsRequest, ApiReply<List<oVisorCfdiDocumentosRelacionados>>>(HttpMethod.Post, "VisorCfdiDocumentosRelacionados/CfdiDocumentosRelacionadosR", request, ct);
}
