/*
 * Wraps the transferred-tax viewer endpoints. Every method hands its request to the shared
 * transport as a POST under "VisorCfdiImpuestosT/", and each call fixes its own reply type. The
 * two field-concept methods take the route from the caller, but only after matching it against
 * IvaIntegrationFields.All or IepsFields.All, so an unlisted string never reaches the transport.
 * Parameter and query results come wrapped in ApiReply, while concept lists come back bare.
 */
using System.Net.Http;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorImpuestos;

namespace ObleNo.Client;

public sealed class TransferredTaxesApiClient(IconApiTransport transport) : ITransferredTaxesApiClient {
    public Task<ApiReply<List<oVisorCfdiImpuestosTP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct)
        => transport.SendAsync<FiscalParametersRequest, ApiReply<List<oVisorCfdiImpuestosTP>>>(HttpMethod.Post, "VisorCfdiImpuestosT/CfdiImpuestosTP", request, ct);
    public Task<ApiReply<lstVisorCfdiImpuestosT>> QueryAsync(TransferredTaxesRequest request, CancellationToken ct)
        => transport.SendAsync<TransferredTaxesRequest, ApiReply<lstVisorCfdiImpuestosT>>(HttpMethod.Post, "VisorCfdiImpuestosT/CfdiImpuestosTR", request, ct);
    public Task<List<oVisorConceptosImpuestosT>> IvaConceptsAsync(TransferredTaxesConceptRequest request, CancellationToken ct)
        => transport.SendAsync<TransferredTaxesConceptRequest, List<oVisorConceptosImpuestosT>>(HttpMethod.Post, "VisorCfdiImpuestosT/CfdiImpuestosTRConceptosTasasTIva", request, ct);
    public Task<List<oVisorConceptosImpuestosT>> IvaFieldConceptsAsync(TransferredTaxesConceptRequest request, string endpoint, CancellationToken ct) {
        // The route must equal an Endpoint in IvaIntegrationFields.All exactly, using the ordinal,
        // case-sensitive string comparison. Otherwise ArgumentException is thrown before any
        // request is sent.
        if (IvaIntegrationFields.All.All(x => x.Endpoint != endpoint)) throw new ArgumentException("Ruta de conceptos IVA no admitida.", nameof(endpoint));
        return transport.SendAsync<TransferredTaxesConceptRequest, List<oVisorConceptosImpuestosT>>(HttpMethod.Post, "VisorCfdiImpuestosT/" + endpoint, request, ct);
    }
    public Task<List<oVisorConceptosImpuestosT>> IepsFieldConceptsAsync(TransferredTaxesConceptRequest request, string endpoint, CancellationToken ct) {
        // Same guard as the IVA variant, checked against the IEPS field list instead.
        if (IepsFields.All.All(x => x.Endpoint != endpoint)) throw new ArgumentException("Ruta de conceptos IEPS no admitida.", nameof(endpoint));
        return transport.SendAsync<TransferredTaxesConceptRequest, List<oVisorConceptosImpuestosT>>(HttpMethod.Post, "VisorCfdiImpuestosT/" + endpoint, request, ct);
    }
    /// <summary>
    /// Local taxes deserialize into their own element type rather than oVisorConceptosImpuestosT.
    /// </summary>
    public Task<List<oVisorConceptosImpuestosTLocales>> LocalConceptsAsync(TransferredTaxesConceptRequest request, CancellationToken ct)
        => transport.SendAsync<TransferredTaxesConceptRequest, List<oVisorConceptosImpuestosTLocales>>(HttpMethod.Post, "VisorCfdiImpuestosT/CfdiImpuestosTRConceptosTasasTLocales", request, ct);
}
