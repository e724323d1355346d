/*
 * Builds the reconciliation summaries: accounting rows grouped by account and description, and
 * sales rows grouped by document type and SAT status. Blank values fall back to fixed Spanish
 * placeholder labels before grouping. Each group carries its totals, a tally of its status labels
 * from Counters, and its own rows, and groups are ordered by their two keys ignoring case.
 * Grouping itself compares keys exactly, so values that differ only in case form separate groups.
 */
using ObleNo.Application.Tools;
namespace ObleNo.UI.Components;
public static class GardabexReconciliationSummaryProjection
{
    public static IReadOnlyList<GardabexAccountingSummaryItem> Accounting(
        IReadOnlyList<GardabexAccountingResultRow> rows) => rows
        .GroupBy(row => new { Account = Text(row.CuentaContable, "Sin cuenta"), Description = Text(row.Descripcion_Cuenta, "Sin descripción") })
        .Select(group =>
        {
            var items = group.ToArray();
            // Balance is debit minus credit, so debits 100 and 50 with a credit of 30 give 150, 30
            // and a balance of 120.
            decimal debit = items.Sum(row => row.Debe), credit = items.Sum(row => row.Haber);
            // The identifier joins both keys with a pipe, for example "1050|Bancos".
            return new GardabexAccountingSummaryItem($"{group.Key.Account}|{group.Key.Description}", group.Key.Account,
                group.Key.Description, debit, credit, debit - credit,
                Counters(items.Select(row => row.SemaforoIntegridad), "Sin semáforo"), items);
        })
        .OrderBy(item => item.Account, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.Description, StringComparer.OrdinalIgnoreCase).ToArray();
    public static IReadOnlyList<GardabexCfdiSummaryItem> Cfdi(
        IReadOnlyList<GardabexSalesResultRow> rows) => rows
        .GroupBy(row => new { Type = Text(row.TipoComprobante, "Sin tipo"), Status = Text(row.EstatusSAT, "Sin estatus") })
        .Select(group =>
        {
            var items = group.ToArray();
            return new GardabexCfdiSummaryItem($"{group.Key.Type}|{group.Key.Status}", group.Key.Type, group.Key.Status,
                items.Length, items.Sum(row => row.TotalSAT), Counters(items.Select(row => row.Indicador), "Sin indicador"), items);
        })
        .OrderBy(item => item.DocumentType, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.Status, StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Tallies labels ignoring case, with blank values counted under emptyLabel; each label keeps
    /// the casing of its first occurrence, so "Ok", "ok", "Error" give Ok 2 and Error 1, largest
    /// count first and ties ordered by label.
    /// </summary>
    private static IReadOnlyList<GardabexSummaryCounter> Counters(IEnumerable<string> values, string emptyLabel) => values
        .Select(value => Text(value, emptyLabel)).GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
        .Select(group => new GardabexSummaryCounter(group.Key, group.Count()))
        .OrderByDescending(item => item.Count).ThenBy(item => item.Label, StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Trims surrounding whitespace so padded and unpadded values share a group.
    /// </summary>
    private static string Text(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
