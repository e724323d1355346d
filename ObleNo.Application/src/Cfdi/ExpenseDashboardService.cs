/*
 * Shapes the API's expense response for a dashboard. ExpenseResult exposes the detail rows and
 * builds twelve ExpenseMonth entries, each pairing a month with its grouped summary, or a default
 * one if none exists, and an incident count. ExpenseMonth derives retention and transfer totals
 * and a fixed figure list. TaxLines lists every decimal summary property by reflection, and Kpis
 * sums the months into headline indicators.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public sealed record ExpenseMonth(int Number, olstVisorSATEgresosRAgrupado Summary, int Incidents)
{
    /// <summary>
    /// Months only produces numbers 1 to 12, which map to Mexican Spanish month names.
    /// </summary>
    public string Name => System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(Number);
    public decimal Retained => Summary.TotalRetencionesISR + Summary.TotalRetencionesIVA;
    /// <summary>
    /// Sums IVA 8 %, IVA 16 % and IEPS transfers.
    /// </summary>
    public decimal Transferred => Summary.TotalTrasladosImpuestoIVA8 + Summary.TotalTrasladosImpuestoIVA16 + Summary.TotalTrasladosImpuestoIEPS;
    /// <summary>
    /// The third value is the source property name, or a label for the two derived totals.
    /// </summary>
    public IReadOnlyList<FiscalAmountLine> Figures => [new("Subtotal", Summary.SubTotal, nameof(olstVisorSATEgresosRAgrupado.SubTotal)), new("Descuento", Summary.Descuento, nameof(olstVisorSATEgresosRAgrupado.Descuento)), new("Subtotal neto", Summary.SubTotalNeto, nameof(olstVisorSATEgresosRAgrupado.SubTotalNeto)), new("Retenciones", Retained, "Retenciones"), new("Traslados", Transferred, "Traslados"), new("Total", Summary.Total, nameof(olstVisorSATEgresosRAgrupado.Total))];
}

public sealed class ExpenseResult(lstVisorSATEgresosR data, ExpenseFilter filter)
{
    public ExpenseFilter Filter { get; } = filter;
    /// <summary>
    /// A null list from the API becomes empty.
    /// </summary>
    public IReadOnlyList<olstVisorSATEgresosRDetalle> Rows => data.olstVisorSATEgresosRDetalle ?? [];
    public IReadOnlyList<olstVisorSATEgresosRDetalle> Details(int month) => Rows.Where(x => x.PeriodoCFDI == month).ToArray();
    /// <summary>
    /// A row counts as an incident only when its validation difference is above 1 or below -1, so
    /// -1, 0 and 1 are not counted while 2 or -2 are.
    /// </summary>
    public IReadOnlyList<ExpenseMonth> Months => [.. Enumerable.Range(1, 12).Select(month => new ExpenseMonth(month, data.olstVisorSATEgresosRAgrupado?.FirstOrDefault(x => x.PeriodoCFDI == month) ?? new(), Rows.Count(x => x.PeriodoCFDI == month && (x.DiferenciaValidacion > 1 || x.DiferenciaValidacion < -1))))];
    /// <summary>
    /// Labels split camel case, so "SubTotalNeto" becomes "Sub Total Neto", and the second pass
    /// splits an acronym from a following word, as "ISRRetenido" to "ISR Retenido".
    /// </summary>
    public static IReadOnlyList<FiscalAmountLine> TaxLines(ExpenseMonth month) => typeof(olstVisorSATEgresosRAgrupado).GetProperties().Where(p => p.PropertyType == typeof(decimal)).Select(p => new FiscalAmountLine(Regex.Replace(Regex.Replace(p.Name, "([a-z])([A-Z])", "$1 $2"), "([A-Z]+)([A-Z][a-z])", "$1 $2"), (decimal)p.GetValue(month.Summary)!, p.Name)).ToArray();
    /// <summary>
    /// Each indicator sums all months it is given, so passing Months covers the whole year.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> Kpis(IReadOnlyList<ExpenseMonth> months) => [new("Total del ejercicio", months.Sum(x => x.Summary.Total), "C2", "expense", "Acumulado del resumen de la API"), new("Subtotal neto", months.Sum(x => x.Summary.SubTotalNeto), "C2", "primary", "Subtotal neto del resumen de la API"), new("Vigentes", months.Sum(x => x.Summary.Vigentes), "N0", "balance", "CFDI vigentes"), new("Cancelados", months.Sum(x => x.Summary.Cancelados), "N0", "coral", "CFDI cancelados"), new("Incidencias", months.Sum(x => x.Incidents), "N0", "expense", "Diferencia de validación fuera de ±1")];
}

public sealed record ExpenseFilter(string Direction = "", int Year = 0, string Rfc = "", IReadOnlyList<string>? Methods = null, IReadOnlyList<string>? Forms = null, IReadOnlyList<string>? Uses = null, IReadOnlyList<string>? Regimes = null, int Period = 0);
