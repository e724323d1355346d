/*
 * Holds one fiscal pre-close's checks for a year and period, and recomputes counts and overall
 * status from them on every read.
 */
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>
///     Resultado consolidado de bloqueos y riesgos del precierre fiscal.
/// </summary>
public sealed record FiscalPreCloseResult(
	int Year,
	int Period,
	DateTimeOffset GeneratedAt,
	IReadOnlyList<FiscalPreCloseCheck> Checks,
	FiscalPreCloseApiData Data) {
	public int Blocked => Checks.Count(x => x.Status == FiscalPreCloseStatus.Blocked);
	/// <summary>
	/// Error checks count as warnings here.
	/// </summary>
	public int Warnings => Checks.Count(x => x.Status == FiscalPreCloseStatus.Warning || x.Status == FiscalPreCloseStatus.Error);
	/// <summary>
	/// Counts every check not in Error, so Blocked and Warning checks also count as completed.
	/// </summary>
	public int Completed => Checks.Count(x => x.Status != FiscalPreCloseStatus.Error);
	/// <summary>
	/// Blocked outranks warnings: one Blocked plus two Warning checks gives Blocked.
	/// </summary>
	public FiscalPreCloseStatus Status => Blocked > 0 ? FiscalPreCloseStatus.Blocked : Warnings > 0 ? FiscalPreCloseStatus.Warning : FiscalPreCloseStatus.Ready;
}
