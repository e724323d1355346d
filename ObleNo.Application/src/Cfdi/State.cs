/*
 * Builds a month-by-direction-by-effect count grid from CFDI status rows and returns the rows
 * behind any one cell. The constructor computes Cells and the list of cancellation processes once.
 * Filter.Process limits both the counts and Detail, while Filter.Year limits only the Processes
 * list. Month 0 cells hold totals across all periods.
 */
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public sealed record StatusFilter(
    int Year = 0,
    string Status = "Vigentes",
    string Process = "Todos",
    int Period = 0);

public sealed record StatusCell(int Month, string Direction, string Effect, int Count);

public sealed class CfdiStatusResult
{
    public CfdiStatusResult(
        IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> rows,
        StatusFilter filter)
    {
        Rows = rows;
        Filter = filter;
        Cells = Build(rows, filter);
        Processes = new[] { "Todos" }
            .Concat(rows.Where(x => x.Ejercicio == filter.Year)
                .Select(x => x.EstatusProcesoCancelacion)
                .Where(x => !string.IsNullOrEmpty(x)))
            .Distinct()
            .ToArray();
    }

    public IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> Rows { get; }
    public StatusFilter Filter { get; }
    public IReadOnlyList<StatusCell> Cells { get; }
    public IReadOnlyList<string> Processes { get; }

    /// <summary>
    /// Uses the same process filter as Build and no year filter; Month 0 matches every period, so a
    /// total cell lists all rows behind its count.
    /// </summary>
    public IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> Detail(StatusCell cell) =>
        Rows.Where(x => x.Tipo == cell.Direction
                        && x.EfectoComprobante == cell.Effect
                        && (cell.Month == 0 || x.Periodo == cell.Month)
                        && (Filter.Process == "Todos" || x.EstatusProcesoCancelacion == Filter.Process))
            .ToArray();

    /// <summary>
    /// Always yields 13 × 2 × 5 = 130 cells ordered by month, direction, effect, with 0 for missing
    /// keys. Example: three Emitidos "I" rows in period 2 and one in period 5 give cells (2) = 3,
    /// (5) = 1 and (0) = 4. A row whose period lies outside 1–12 still counts in month 0 but in no
    /// monthly cell.
    /// </summary>
    private static IReadOnlyList<StatusCell> Build(
        IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> rows,
        StatusFilter filter)
    {
        var counts = rows.Where(x => filter.Process == "Todos"
                                     || x.EstatusProcesoCancelacion == filter.Process)
            .GroupBy(x => (x.Periodo, x.Tipo, x.EfectoComprobante))
            .ToDictionary(x => x.Key, x => x.Count());
        var totals = rows.Where(x => filter.Process == "Todos"
                                     || x.EstatusProcesoCancelacion == filter.Process)
            .GroupBy(x => (x.Tipo, x.EfectoComprobante))
            .ToDictionary(x => x.Key, x => x.Count());
        return Enumerable.Range(0, 13)
            .SelectMany(month => new[] { "Emitidos", "Recibidos" }, (month, direction) => new { month, direction })
            .SelectMany(
                c => new[] { "I", "E", "P", "N", "R" },
                (c, effect) => new StatusCell(
                    c.month,
                    c.direction,
                    effect,
                    c.month == 0
                        ? totals.GetValueOrDefault((c.direction, effect))
                        : counts.GetValueOrDefault((c.month, c.direction, effect))))
            .ToArray();
    }
}
