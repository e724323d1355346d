/*
 * Calls the retained-taxes endpoints: parameters, the main query and three kinds of concept
 * detail. All of them post JSON through the shared transport. The concept calls return bare lists
 * rather than ApiReply envelopes, and two of them take the endpoint name from the caller.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorImpuestos;

namespace ObleNo.Client;

public sealed class RetainedTaxesApiClient(IconApiTransport transport) : IRetainedTaxesApiClient
{
    public Task<ApiReply<List<oVisorCfdiImpuestosRP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct) => transport.SendAsync<FiscalParametersRequest, ApiReply<List<oVisorCfdiImpuestosRP>>>(HttpMethod.Post, "VisorCfdiImpuestosR/CfdiImpuestosRP", request, ct);
    public Task<ApiReply<lstVisorCfdiImpuestosR>> QueryAsync(RetainedTaxesRequest request, CancellationToken ct) => transport.SendAsync<RetainedTaxesRequest, ApiReply<lstVisorCfdiImpuestosR>>(HttpMethod.Post, "VisorCfdiImpuestosR/CfdiImpuestosRR", request, ct);
    public Task<List<oVisorConceptosImpuestosR>> ConceptsAsync(RetainedTaxesConceptRequest request, string endpoint, CancellationToken ct)
    {
        // The endpoint must equal the Endpoint of some entry in the ISR or IVA field lists. Any
        // other value throws before a request is built, and the accepted name is appended under
        // the controller path.
        if (!RetainedTaxFields.Isr.Concat(RetainedTaxFields.Iva).Any(x => x.Endpoint == endpoint)) throw new ArgumentException("Ruta de conceptos de retención no admitida.", nameof(endpoint));
        return transport.SendAsync<RetainedTaxesConceptRequest, List<oVisorConceptosImpuestosR>>(HttpMethod.Post, "VisorCfdiImpuestosR/" + endpoint, request, ct);
    }
    public Task<List<oVisorConceptosImpuestosRLocales>> LocalConceptsAsync(RetainedTaxesConceptRequest request, CancellationToken ct) => transport.SendAsync<RetainedTaxesConceptRequest, List<oVisorConceptosImpuestosRLocales>>(HttpMethod.Post, "VisorCfdiImpuestosR/CfdiImpuestosRConceptosTasasRLocales", request, ct);
    /// <summary>
    /// Here the endpoint gets only the transport's path check, without the list lookup that
    /// ConceptsAsync does.
    /// </summary>
    public Task<List<oVisorConceptosImpuestosR>> PaymentConceptsAsync(RetainedTaxesConceptRequest request, string endpoint, CancellationToken ct) => transport.SendAsync<RetainedTaxesConceptRequest, List<oVisorConceptosImpuestosR>>(HttpMethod.Post, "VisorCfdiImpuestosR/" + endpoint, request, ct);
}
