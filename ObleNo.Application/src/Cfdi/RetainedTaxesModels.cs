/*
 * Immutable records that pass retained-tax query parameters, field descriptions and selected
 * amounts between layers, and compare equal when their values match.
 */
namespace ObleNo.Application.Cfdi;

public sealed record RetainedTaxesFilter(int Year = 0, int Period = 0);

public sealed record RetainedTaxesRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo);

public sealed record RetainedTaxesConceptRequest(
    string Mac,
    string RfcContribuyente,
    int Ejercicio,
    int Periodo,
    string TipoConsulta,
    decimal TasaOCuota,
    string TipoComprobante,
    string RegimenFiscal = "");

/// <summary>
/// Ties one labelled rate to the names of its base and tax properties and to an endpoint.
/// </summary>
public sealed record RetainedTaxField(
    string Label,
    string BaseProperty,
    string TaxProperty,
    string Endpoint,
    decimal Rate);

public sealed record RetainedTaxSelection(
    string Tax,
    string Concept,
    string Direction,
    decimal Rate,
    decimal Amount,
    string Regime = "");

/// <summary>
/// Bundles a RetainedTaxField with a source, a detail kind and a direction string.
/// </summary>
public sealed record RetainedTaxDetail(
    IvaIntegrationSource Source,
    IvaDetailKind Kind,
    RetainedTaxField Field,
    string Direction,
    string Regime = "");
