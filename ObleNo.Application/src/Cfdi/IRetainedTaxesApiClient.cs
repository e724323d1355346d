/*
 * Declares the retained-taxes API client. The parameters and query calls return ApiReply wrappers,
 * while the three concept calls return bare lists.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Application.Cfdi;

public interface IRetainedTaxesApiClient
{
    Task<ApiReply<List<oVisorCfdiImpuestosRP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorCfdiImpuestosR>> QueryAsync(RetainedTaxesRequest request, CancellationToken ct);
    /// <summary>
    /// This call and PaymentConceptsAsync take an explicit endpoint string and share one result
    /// type. LocalConceptsAsync takes no endpoint and returns local-tax rows.
    /// </summary>
    Task<List<oVisorConceptosImpuestosR>> ConceptsAsync(RetainedTaxesConceptRequest request, string endpoint, CancellationToken ct);
    Task<List<oVisorConceptosImpuestosRLocales>> LocalConceptsAsync(RetainedTaxesConceptRequest request, CancellationToken ct);
    Task<List<oVisorConceptosImpuestosR>> PaymentConceptsAsync(RetainedTaxesConceptRequest request, string endpoint, CancellationToken ct);
}
