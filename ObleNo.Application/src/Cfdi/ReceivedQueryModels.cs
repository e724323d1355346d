/*
 * Turns a SAT income query result into twelve per-month views. IncomeResult matches grouped
 * summaries and detail rows to each month by PeriodoCFDI, builds IncomeMonth entries, and derives
 * dashboard totals and tax lines from them. A month with no grouped summary gets a default summary
 * object.
 */
using System.Globalization;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public sealed record IncomeMonth(int Number, olstVisorSATInresosRAgrupado Summary, int Incidents)
{
    /// <summary>
    /// The month name comes from the es-MX culture; Months only builds numbers 1 to 12, so each
    /// gets a real name.
    /// </summary>
    public string Name => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(Number);

    /// <summary>
    /// Adds ISR and IVA retentions, e.g. 100 + 16 gives 116.
    /// </summary>
    public decimal Retained => Summary.TotalRetencionesISR + Summary.TotalRetencionesIVA;

    public decimal Transferred =>
        Summary.TotalTrasladosImpuestoIVA8 +
        Summary.TotalTrasladosImpuestoIVA16 +
        Summary.TotalTrasladosImpuestoIEPS;

    /// <summary>
    /// The third value is the summary property name, or a fixed label for the two derived totals.
    /// </summary>
    public IReadOnlyList<FiscalAmountLine> Figures =>
    [
        new("Subtotal", Summary.SubTotal, nameof(olstVisorSATInresosRAgrupado.SubTotal)),
        new("Descuento", Summary.Descuento, nameof(olstVisorSATInresosRAgrupado.Descuento)),
        new("Subtotal neto", Summary.SubTotalNeto, nameof(olstVisorSATInresosRAgrupado.SubTotalNeto)),
        new("Retenciones", Retained, "Retenciones"),
        new("Traslados", Transferred, "Traslados"),
        new("Total", Summary.Total, nameof(olstVisorSATInresosRAgrupado.Total))
    ];
}
public sealed class IncomeResult(lstVisorSATIngresosR data, IncomeFilter filter)
{
    public IncomeFilter Filter { get; } = filter;
    /// <summary>
    /// A null detail list is read as empty, so Details and Months still work.
    /// </summary>
    public IReadOnlyList<olstVisorSATIngresosRDetalle> Rows => data.olstVisorSATIngresosRDetalle ?? [];
    public IReadOnlyList<olstVisorSATIngresosRDetalle> Details(int month) => Rows.Where(x=>x.PeriodoCFDI==month).ToArray();
    /// <summary>
    /// A row counts as an incident when DiferenciaValidacion is beyond ±1: 1.5 or -2 count, exactly
    /// 1 does not.
    /// </summary>
    public IReadOnlyList<IncomeMonth> Months => Enumerable.Range(1, 12).Select(month => new IncomeMonth(
        month,
        (data.olstVisorSATIngresosRAgrupado ?? []).FirstOrDefault(x => x.PeriodoCFDI == month) ?? new(),
        Rows.Count(x => x.PeriodoCFDI == month && (x.DiferenciaValidacion > 1 || x.DiferenciaValidacion < -1)))).ToArray();

    /// <summary>
    /// Lists every decimal property of the summary, so the cast below holds. The names are split
    /// into words: "TotalRetencionesISR" becomes "Total Retenciones ISR".
    /// </summary>
    public static IReadOnlyList<FiscalAmountLine> TaxLines(IncomeMonth month) =>
        typeof(olstVisorSATInresosRAgrupado).GetProperties()
            .Where(p => p.PropertyType == typeof(decimal))
            .Select(p => new FiscalAmountLine(
                System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Replace(p.Name, "([a-z])([A-Z])", "$1 $2"),
                    "([A-Z]+)([A-Z][a-z])", "$1 $2"),
                (decimal)p.GetValue(month.Summary)!,
                p.Name))
            .ToArray();

    /// <summary>
    /// Sums over every month passed in; "C2" and "N0" are .NET number format strings.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> Kpis(IReadOnlyList<IncomeMonth> months) =>
    [
        new("Total del ejercicio", months.Sum(x => x.Summary.Total), "C2", "income", "Acumulado del resumen de la API"),
        new("Subtotal neto", months.Sum(x => x.Summary.SubTotalNeto), "C2", "primary", "Subtotal neto del resumen de la API"),
        new("Vigentes", months.Sum(x => x.Summary.Vigentes), "N0", "balance", "CFDI vigentes"),
        new("Cancelados", months.Sum(x => x.Summary.Cancelados), "N0", "coral", "CFDI cancelados"),
        new("Incidencias", months.Sum(x => x.Incidents), "N0", "expense", "Diferencia de validación fuera de ±1")
    ];
}
public sealed record IncomeFilter(
string Direction="",
int Year=0,
string Rfc="",
IReadOnlyList<string>? Methods=null,
IReadOnlyList<string>? Forms=null,
IReadOnlyList<string>? Uses=null,
IReadOnlyList<string>? Regimes=null,
int Period=0);
public sealed record IncomeRequest(
string Mac,
string RfcContribuyente,
int Ejercicio,
int Periodo,
string TipoConsulta,
olstVisorSATIngresos lst);
