/*
 * Record types that hold grouped summaries for display: labelled counters, accounting totals by
 * account, and CFDI totals by document type and status. Each group carries its own counters and
 * its list of result rows.
 */
using ObleNo.Application.Tools;

namespace ObleNo.UI.Components;

public sealed record GardabexSummaryCounter(string Label, int Count);

public sealed record GardabexAccountingSummaryItem(
    string Key, string Account, string Description, decimal Debit, decimal Credit, decimal Balance,
    IReadOnlyList<GardabexSummaryCounter> TrafficLights, IReadOnlyList<GardabexAccountingResultRow> Rows);

public sealed record GardabexCfdiSummaryItem(
    string Key, string DocumentType, string Status, int Count, decimal Total,
    IReadOnlyList<GardabexSummaryCounter> Indicators, IReadOnlyList<GardabexSalesResultRow> Rows);
