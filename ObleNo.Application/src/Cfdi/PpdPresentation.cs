/*
 * Builds the yearly PPD KPI cards from monthly totals, reading Amounts by position: 0 as income, 1
 * as egresos, 2 as payments. Each month needs at least three amounts, or the indexer throws.
 * Egresos and payments are summed with their delivered sign.
 */
namespace ObleNo.Application.Cfdi;
public sealed record PpdPaymentSelection(int Year, int Month);
public static class PpdPresentation
{
    public static IReadOnlyList<DashboardKpi> Kpis(IReadOnlyList<PpdMonth> months) =>
    [
        new("Ingresos PPD", months.Sum(x => x.Amounts[0].Total), "C2", "primary", "Total de ingresos del ejercicio"),
        new("Egresos", months.Sum(x => x.Amounts[1].Total), "C2", "expense", "Total con el signo de la API"),
        new("Pagos", months.Sum(x => x.Amounts[2].Total), "C2", "balance", "Total con el signo de la API"),
        new("Diferencia", months.Sum(x => x.Difference.Total), "C2", "violet", "Ingresos + egresos + pagos"),
        new("Incidencias", months.Sum(x => x.Incidents), "N0", "coral", "Diferencias de validación fuera de ±1")
    ];
}
