/*
 * Declares the related-documents API client, with a parameters call and a query taking a
 * RelatedDocumentsRequest, both returning lists.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDI;
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Application.Cfdi;

public interface IRelatedDocumentsApiClient
{
    Task<ApiReply<List<oVisorCfdiDocumentosRelacionadosP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<List<oVisorCfdiDocumentosRelacionados>>> QueryAsync(RelatedDocumentsRequest request, CancellationToken ct);
}
