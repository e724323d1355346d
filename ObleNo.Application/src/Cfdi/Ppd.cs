/*
 * Wraps one query result and slices it by month for the effect codes I, E and P. Each list is read
 * through a null-to-empty guard. Months builds a fixed twelve-month summary from Taxes and Rows.
 * PpdTaxPresentation turns the per-effect tax rows of one month into labelled lines, one for each
 * decimal property.
 */
namespace ObleNo.Application.Cfdi;

public sealed class PpdResult(CalnoTia.Objetos.VisorCFDIIntegraciones.lstVisorSATIngresosPpdR data, PpdFilter filter)
{
  public PpdFilter Filter { get; } = filter;
  /// <summary>
  /// A null list from the result becomes an empty one, so callers can enumerate without null
  /// checks.
  /// </summary>
  public IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> Rows
    => data.olstVisorSATInresosPPDR ?? [];

  public IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDSaldosR> Balances
    => data.olstVisorSATInresosPPDSaldosR ?? [];

  /// <summary>
  /// Returns at most three rows, ordered I, E, P, taking the first match for each code; a missing
  /// code is dropped by OfType rather than kept as null.
  /// </summary>
  public IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDTipoR> Taxes(int month)
    => new[] { "I", "E", "P" }.Select(effect => (data.olstVisorSATInresosPPDTipoR ?? [])
      .FirstOrDefault(x => x.PeriodoR == month && x.TipoDeComprobante == effect)).OfType<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDTipoR>().ToArray();

  /// <summary>
  /// Of these month queries, only this one also filters on Filter.Year.
  /// </summary>
  public IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> Details(int month)
    => Rows.Where(x => x.EjercicioR == Filter.Year && x.PeriodoR == month).ToArray();

  /// <summary>
  /// Grouping and then flattening keeps every row but clusters rows with the same PeriodoPago
  /// together, in first-seen group order.
  /// </summary>
  public IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDTipoPeriodoR> Periods(int month)
    => (data.olstVisorSATInresosPPDTipoPeriodoR ?? [])
      .Where(x => x.PeriodoR == month).GroupBy(x => x.PeriodoPago)
      .SelectMany(x => x).ToArray();

  public IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDR> PaymentDetails(int month, int paymentYear, int paymentMonth)
    => Rows.Where(x => x.PeriodoR == month && x.EjercicioPago == paymentYear
      && x.PeriodoPago == paymentMonth && (x.TipoDeComprobante is "E" or "P")).ToArray();

  /// <summary>
  /// Always twelve entries; an absent effect yields all-zero amounts. The count includes rows whose
  /// DiferenciaValidacion exceeds 1 in magnitude, so 1.5 counts and -1 does not.
  /// </summary>
  public IReadOnlyList<PpdMonth> Months => Enumerable.Range(1, 12).Select(month => new PpdMonth(month, new[] { "I", "E", "P" }
    .Select(effect => { var tax = Taxes(month).FirstOrDefault(x => x.TipoDeComprobante == effect); return new PpdAmount(effect, tax?.NCfdi ?? 0, tax?.MontoSinImpuestos ?? 0, tax?.ImpuestosRetenciones ?? 0, tax?.ImpuestosTraslados ?? 0, tax?.MontoTotal ?? 0); }).ToArray(),
    Rows.Count(x => x.PeriodoR == month && (x.DiferenciaValidacion > 1 || x.DiferenciaValidacion < -1)))).ToArray();
}

public sealed record PpdTaxLine(string Concepto, decimal Ingresos, decimal Egresos, decimal Pagos, decimal Diferencia, string CampoOriginal);

public static class PpdTaxPresentation
{
  /// <summary>
  /// Diferencia is the plain sum of the three amounts, so I 100, E 20 and P 30 give 150.
  /// </summary>
  public static IReadOnlyList<PpdTaxLine> Lines(IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDTipoR> rows)
    => typeof(CalnoTia.Objetos.VisorCFDIIntegraciones.olstVisorSATInresosPPDTipoR).GetProperties().Where(p => p.PropertyType == typeof(decimal)).Select(p =>
    {
      decimal Amount(string effect) { var row = rows.FirstOrDefault(x => x.TipoDeComprobante == effect); return row is null ? 0m : (decimal)p.GetValue(row)!; }
      var income = Amount("I"); var credits = Amount("E"); var payments = Amount("P");
      return new PpdTaxLine(Label(p.Name), income, credits, payments, income + credits + payments, p.Name);
    }).ToArray();

  /// <summary>
  /// Names without a fixed label are split at case boundaries, so "ABCTotal" becomes "ABC Total".
  /// </summary>
  static string Label(string key) => key switch
  {
    "MontoSinImpuestos" => "Monto sin impuestos",
    "MontoTotal" => "Monto total",
    "ImpuestosRetenciones" => "Impuestos retenidos",
    "ImpuestosTraslados" => "Impuestos trasladados",
    _ => System.Text.RegularExpressions.Regex.Replace(
      System.Text.RegularExpressions.Regex.Replace(key, "([a-z])([A-Z])", "$1 $2"), "([A-Z]+)([A-Z][a-z])", "$1 $2"),
  };
}
