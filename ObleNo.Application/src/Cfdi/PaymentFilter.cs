/*
 * Filter choices for a payment query: direction, year, period, RFC and catalog selections.
 */
namespace ObleNo.Application.Cfdi;
public sealed record PaymentFilter(string Direction = "", int Year = 0, string Rfc = "", IReadOnlyList<string>? Forms = null, IReadOnlyList<string>? Uses = null, IReadOnlyList<string>? Regimes = null, int Period = 0);
