/*
 * Holds one concept amount plus the source field it was read from.
 */
namespace ObleNo.Application.Cfdi;
public sealed record FiscalAmountLine(string Concepto, decimal Importe, string CampoOriginal);
