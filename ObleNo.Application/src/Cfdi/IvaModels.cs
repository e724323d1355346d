/*
 * Defines the IVA detail kinds and integration sources, and the transferred-taxes API client. Its
 * parameters and query calls return ApiReply wrappers, and its four concept calls return bare
 * lists.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorImpuestos;

namespace ObleNo.Application.Cfdi;

public enum IvaDetailKind { Integration, Concepts }
public enum IvaIntegrationSource { Income, Payment }

public interface ITransferredTaxesApiClient
{
    Task<ApiReply<List<oVisorCfdiImpuestosTP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorCfdiImpuestosT>> QueryAsync(TransferredTaxesRequest request, CancellationToken ct);
    Task<List<oVisorConceptosImpuestosT>> IvaConceptsAsync(TransferredTaxesConceptRequest request, CancellationToken ct);
    /// <summary>
    /// The IVA and IEPS field calls share request and result types and both take an endpoint
    /// string. IvaConceptsAsync and LocalConceptsAsync take no endpoint.
    /// </summary>
    Task<List<oVisorConceptosImpuestosT>> IvaFieldConceptsAsync(TransferredTaxesConceptRequest request, string endpoint, CancellationToken ct);
    Task<List<oVisorConceptosImpuestosT>> IepsFieldConceptsAsync(TransferredTaxesConceptRequest request, string endpoint, CancellationToken ct);
    Task<List<oVisorConceptosImpuestosTLocales>> LocalConceptsAsync(TransferredTaxesConceptRequest request, CancellationToken ct);
}
