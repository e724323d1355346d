/*
 * Wraps a payment query reply as twelve monthly summaries, per-month detail rows and dashboard
 * figures. PaymentResult pulls the grouped summary and the detail rows from the reply and builds
 * one PaymentMonth per calendar month. Each PaymentMonth turns its summary into display lines,
 * while the static helpers build tax lines for one month and yearly KPIs across months.
 */
using System.Globalization;
using CalnoTia.Objetos.VisorSAT;
using System.Text.RegularExpressions;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Number is a calendar month; Incidents is supplied by PaymentResult.Months.
/// </summary>
public sealed record PaymentMonth(int Number, olstVisorSATPagosRAgrupado Summary, int Incidents) {
    /// <summary>
    /// Spanish (Mexico) month name, e.g. 3 gives "marzo".
    /// </summary>
    public string Name => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(Number);
    /// <summary>
    /// ISR and IVA retentions added into one figure.
    /// </summary>
    public decimal Retained => Summary.TotalRetencionesISR + Summary.TotalRetencionesIVA;
    /// <summary>
    /// Only the IVA 8%, IVA 16% and IEPS transfer totals are summed here.
    /// </summary>
    public decimal Transferred => Summary.TotalTrasladosImpuestoIVA8 + Summary.TotalTrasladosImpuestoIVA16 + Summary.TotalTrasladosImpuestoIEPS;
    /// <summary>
    /// The third value is a key: a summary property name for direct amounts, or
    /// "Retenciones"/"Traslados" for the summed ones.
    /// </summary>
    public IReadOnlyList<FiscalAmountLine> Figures => [new("Pagos sin impuestos", Summary.ImpPagadoSinImpuestos, nameof(Summary.ImpPagadoSinImpuestos)), new("Impuestos retenidos", Retained, "Retenciones"), new("Impuestos trasladados", Transferred, "Traslados"), new("Total pagado", Summary.TotalPagado, nameof(Summary.TotalPagado))];
}

public sealed class PaymentResult(lstVisorSATPagosR data, PaymentFilter filter) {
    public PaymentFilter Filter => filter;
    /// <summary>
    /// A null detail list becomes empty, so Details, Months and incident counts all work on empty
    /// replies.
    /// </summary>
    public IReadOnlyList<olstVisorSATPagosRDetalle> Rows => data.olstVisorSATPagosRDetalle ?? [];
    /// <summary>
    /// Rows are matched by PeriodoPago, the payment month, not the CFDI month.
    /// </summary>
    public IReadOnlyList<olstVisorSATPagosRDetalle> Details(int month) => Rows.Where(x => x.PeriodoPago == month).ToArray();
    /// <summary>
    /// Always yields months 1 to 12; a month with no grouped summary gets a new default summary. An
    /// incident is a detail row whose validation difference lies strictly outside ±1, so 1.0 is not
    /// counted and 1.01 or -1.5 is.
    /// </summary>
    public IReadOnlyList<PaymentMonth> Months => Enumerable.Range(1, 12).Select(month => new PaymentMonth(month, (data.olstVisorSATPagosRAgrupado ?? []).FirstOrDefault(x => x.PeriodoPago == month) ?? new olstVisorSATPagosRAgrupado(), Rows.Count(x => x.PeriodoPago == month && (x.DiferenciaValidacion > 1.0m || x.DiferenciaValidacion < -1.0m)))).ToArray();
    /// <summary>
    /// Lists every decimal property of the summary type, read by reflection, and splits its name
    /// into words. For example, TotalTrasladosImpuestoIVA16 becomes "Total Traslados Impuesto
    /// IVA16". The raw property name is kept as the key.
    /// </summary>
    public static IReadOnlyList<FiscalAmountLine> TaxLines(PaymentMonth month) => typeof(olstVisorSATPagosRAgrupado).GetProperties().Where(p => p.PropertyType == typeof(decimal)).Select(p => new FiscalAmountLine(Regex.Replace(Regex.Replace(p.Name, "([a-z])([A-Z])", "$1 $2"), "([A-Z]+)([A-Z][a-z])", "$1 $2"), (decimal)p.GetValue(month.Summary)!, p.Name)).ToArray();
    /// <summary>
    /// Each KPI sums its figure over the months given. "C2" and "N0" are .NET currency and number
    /// format strings.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> Kpis(IReadOnlyList<PaymentMonth> months) => [
        new("Total pagado", months.Sum(x => x.Summary.TotalPagado), "C2", "balance", "Importe total pagado en el ejercicio"),
        new("Pagos sin impuestos", months.Sum(x => x.Summary.ImpPagadoSinImpuestos), "C2", "primary", "Importe pagado antes de impuestos"),
        new("Pagos vigentes", months.Sum(x => x.Summary.Vigentes), "N0", "balance", "Suma de conteos mensuales de pagos"),
        new("Pagos cancelados", months.Sum(x => x.Summary.Cancelados), "N0", "coral", "Suma de conteos mensuales de pagos"),
        new("Incidencias", months.Sum(x => x.Incidents), "N0", "expense", "Diferencia de validación fuera de ±1")];
}
