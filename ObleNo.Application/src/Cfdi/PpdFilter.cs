/*
 * Query parameters for a PPD report, all optional with empty, zero or null defaults.
 */
namespace ObleNo.Application.Cfdi;
public sealed record PpdFilter(string Direction = "", int Year = 0, string Rfc = "", IReadOnlyList<string>? Uses = null,
    IReadOnlyList<string>? Regimes = null, int Period = 0);
