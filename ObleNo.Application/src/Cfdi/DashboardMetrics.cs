/*
 * Holds immutable records for dashboard KPIs, period choices and comparison findings; only the
 * comparison metric derives values.
 */
namespace ObleNo.Application.Cfdi;

public sealed record DashboardKpi(
    string Label,
    decimal Value,
    string Format = "N0",
    string Tone = "primary",
    string Detail = "",
    decimal? Secondary = null,
    string SecondaryLabel = "");

public sealed record DashboardPeriodSelection(
    int BaseYear,
    int BasePeriod,
    int ComparedYear,
    int ComparedPeriod);

public sealed record DashboardComparisonMetric(
    string Label,
    decimal BaseValue,
    decimal ComparedValue,
    string Format,
    string Tone,
    bool HigherIsBetter)
{
    public decimal Delta => ComparedValue - BaseValue;

    /// <summary>
    /// Base 200, compared 150 gives Delta -50 and -0.25. Math.Abs keeps the sign of Delta for
    /// negative bases: -100 to -50 gives 0.5. A zero base returns null instead of dividing.
    /// </summary>
    public decimal? Percentage => BaseValue == 0m
        ? null
        : Delta / Math.Abs(BaseValue);
}

public sealed record DashboardComparisonFinding(
    string Title,
    string Detail,
    string Tone = "neutral");
