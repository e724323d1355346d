/*
 * Bundles a dashboard period selection with its financial and fiscal comparison metrics and
 * findings.
 */
namespace ObleNo.Application.Cfdi;

/// <summary>
/// Record equality compares the three lists by reference, not by contents.
/// </summary>
public sealed record DashboardPeriodComparisonView(
    DashboardPeriodSelection Selection,
    IReadOnlyList<DashboardComparisonMetric> Financial,
    IReadOnlyList<DashboardComparisonMetric> Fiscal,
    IReadOnlyList<DashboardComparisonFinding> Findings);
