/*
 * Immutable records carrying the taxpayer, year and period for transferred-tax queries.
 */
using CalnoTia.Objetos.VisorSAT;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleNo.Application.Cfdi;
/// <summary>
/// Both values default to zero when omitted.
/// </summary>
public sealed record TransferredTaxesFilter(int Year = 0, int Period = 0);
public sealed record TransferredTaxesRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo);

/// <summary>
/// Adds direction, rate and voucher type to the base request fields.
/// </summary>
public sealed record TransferredTaxesConceptRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo, string TipoConsulta, decimal TasaOCuota, string TipoComprobante);
