/*
 * Turns dashboard row sets (income and expense, taxes, CFDI status, fiscal risks, EFOS) into
 * metrics, KPIs and twelve-month chart series for a fiscal year. Most methods filter rows by a
 * Tipo direction such as "Emitidos"/"Recibidos" or "Ingresos"/"Gastos", usually keep periods 1 to
 * 12, and sum counts or amounts. Amount reads a decimal property by name through reflection, so
 * any field name a caller passes must be one listed in IncomeFields or TaxFields, or a
 * WorkflowException is thrown. ComparePeriods captures two periods through CapturePeriod and turns
 * the differences into findings. MonthlyIncome and TaxChart write "MM · Direction" labels that
 * BalanceChart reads back.
 */
using CalnoTia.Objetos.Dash;
using System.Reflection;
using ObleNo.Application.Access;

namespace ObleNo.Application.Cfdi;

public static class DashboardProjection
{
    /// <summary>
    /// Snapshots the base period from baseline and the compared period from compared, which may be
    /// different row sets, then builds an operation group and a fiscal group. Each metric carries a
    /// display format ("C2" currency or "N0" count), a tone key and whether growth is good. The
    /// findings are computed over both groups joined, operation first.
    /// </summary>
    public static DashboardPeriodComparisonView ComparePeriods(
        lstVisorDashR baseline,
        lstVisorDashR compared,
        DashboardPeriodSelection selection)
    {
        // Local shorthand that forwards its arguments to the DashboardComparisonMetric constructor
        // so each metric fits on one line.
        DashboardComparisonMetric Metric(string label, decimal first, decimal second, string format, string tone, bool higherIsBetter) =>
            new(label, first, second, format, tone, higherIsBetter);

        var before = CapturePeriod(baseline, selection.BasePeriod);
        var after = CapturePeriod(compared, selection.ComparedPeriod);

        DashboardComparisonMetric[] operation =
        [
            Metric("Ingresos netos", before.Income, after.Income, "C2", "income", true),
            Metric("Gastos netos", before.Expense, after.Expense, "C2", "cost", false),
            Metric("Resultado", before.Balance, after.Balance, "C2", "balance", true),
            Metric("CFDI vigentes", before.Current, after.Current, "N0", "primary", true),
            Metric("CFDI cancelados", before.Cancelled, after.Cancelled, "N0", "payroll", false)
        ];

        DashboardComparisonMetric[] fiscal =
        [
            Metric("IVA trasladado", before.TransferredVat, after.TransferredVat, "C2", "primary", false),
            Metric("IVA acreditable", before.CreditableVat, after.CreditableVat, "C2", "income", true),
            Metric("Retenciones", before.Withholdings, after.Withholdings, "C2", "payment", false),
            Metric("Riesgos fiscales", before.Risks, after.Risks, "N0", "expense", false)
        ];

        var findings = ComparisonFindings([.. operation, .. fiscal]);
        return new(selection, operation, fiscal, findings);
    }


    /// <summary>
    /// Every value is decimal, counts included, so amounts and counts can go through the same
    /// Metric parameters.
    /// </summary>
    private sealed record PeriodSnapshot(
        decimal Income,
        decimal Expense,
        decimal Balance,
        decimal Current,
        decimal Cancelled,
        decimal TransferredVat,
        decimal CreditableVat,
        decimal Withholdings,
        decimal Risks);

    /// <summary>
    /// Example: Ingresos rows summing 1000 and Gastos rows summing -400 give Income 1000, Expense
    /// 400 and Balance 600. Math.Abs makes Expense positive whatever sign the rows use.
    /// </summary>
    private static PeriodSnapshot CapturePeriod(lstVisorDashR source, int period)
    {
        var income = source.ingresosGastos.Where(x => x.Periodo == period && x.Tipo == "Ingresos")
            .Sum(x => x.SubTotalNeto);

        var expense = Math.Abs(source.ingresosGastos.Where(x => x.Periodo == period && x.Tipo == "Gastos")
            .Sum(x => x.SubTotalNeto));

        // Filtered to the period once and reused for the issued and received VAT and for
        // withholdings. Withholdings add all seven retention fields across both directions.
        var taxes = source.impuestos.Where(x => x.Periodo == period).ToArray();

        var issued = taxes.Where(x => x.Tipo == "Emitidos").ToArray();

        var received = taxes.Where(x => x.Tipo == "Recibidos").ToArray();

        var status = source.estatus.Where(x => x.Periodo == period).ToArray();

        return new(
            income,
            expense,
            income - expense,
            status.Sum(x => x.Vigentes),
            status.Sum(x => x.Cancelados),
            Math.Abs(issued.Sum(x => x.IvaT)),
            Math.Abs(received.Sum(x => x.IvaT)),
            Math.Abs(taxes.Sum(x => x.IvaR + x.IepsR + x.IsrR + x.LocalesR + x.NominaR + x.IvaRetPag + x.IsrRetPag)),
            source.riesgosFiscales.Where(x => x.Periodo == period).Sum(x => (decimal)x.Emitidos + x.Recibidos));
    }

    /// <summary>
    /// Builds one finding per metric whose Delta is non-zero. A finding counts as positive when the
    /// Delta moves the way HigherIsBetter favours, so a cost metric with a negative Delta is
    /// positive, and as a warning otherwise.
    /// </summary>
    private static IReadOnlyList<DashboardComparisonFinding> ComparisonFindings(
        IReadOnlyList<DashboardComparisonMetric> metrics)
    {
        var findings = new List<DashboardComparisonFinding>();

        foreach (var metric in metrics)
        {
            if (metric.Delta == 0)
                continue;

            var positive = metric.HigherIsBetter
                ? metric.Delta > 0
                : metric.Delta < 0;

            var verb = metric.Delta > 0 ? "aumentó" : "disminuyó";
            // The magnitude is formatted with the metric's own format and the current culture. The
            // sign is carried by the verb instead.
            var delta = Math.Abs(metric.Delta).ToString(metric.Format);
            // When Percentage is null, the parenthetical share is left out and the sentence ends
            // after the amount.
            var percentage = metric.Percentage is { } value
                ? $" ({Math.Abs(value):P1})"
                : "";

            findings.Add(new(
                metric.Label,
                $"{verb} {delta}{percentage} frente al período base.",
                positive ? "positive" : "warning"));
        }

        // When every Delta is zero, a single neutral finding stands in, so the list is never
        // empty.
        if (findings.Count == 0)
        {
            findings.Add(new(
                "Sin variaciones",
                "Los indicadores seleccionados permanecen sin cambios entre ambos períodos.",
                "neutral"));
        }

        // Warnings sort first, then positives, then neutral. OrderBy is stable, so metrics with
        // the same tone keep their input order.
        return [.. findings
            .OrderBy(x => x.Tone == "warning" ? 0 : x.Tone == "positive" ? 1 : 2)];
    }

    /// <summary>
    /// Returns month abbreviations from January up to the highest valid period. Example: periods
    /// {3, 7, 15} drop 15, the maximum is 7, and the result is Ene through Jul. With no valid
    /// period, DefaultIfEmpty(1) yields just "Ene".
    /// </summary>
    public static IReadOnlyList<string> PeriodLabels(
        IEnumerable<int> periods) =>
        new[]{"Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic"}
            .Take(Math.Max(1, periods.Where(x => x is >= 1 and <= 12).DefaultIfEmpty(1).Max()))
            .ToArray();

    /// <summary>
    /// Rows with a null or empty Categoria are dropped. The long category texts are collapsed
    /// through RiskAlias, so several texts can merge into one group. Groups totalling zero or less
    /// are removed, and the rest are ranked by total, highest first. No period filter is applied.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> RiskCategoryRanking(
        IReadOnlyList<oDashRRiesgosFiscales> rows,
        bool received) =>
        [.. rows
            .Where(x => !string.IsNullOrEmpty(x.Categoria))
            .GroupBy(x=>RiskAlias(x.Categoria))
            .Select(g => new DashboardMetric(
                g.Key,
                g.Sum(x => received ? x.Recibidos : x.Emitidos)))
            .Where(x => x.Value > 0)
            .OrderByDescending(x => x.Value)];

    /// <summary>
    /// Tests run in order and the first match wins. A text containing both "Metodo de Pago PPD" and
    /// "Cancelaciones posteriores" becomes "PPD Egresos". Contains is ordinal and case-sensitive.
    /// Unmatched text is returned trimmed.
    /// </summary>
    private static string RiskAlias(string category)
    {
        var text = category.Trim();

        if (text.Contains(
            "Metodo de Pago PUE y forma de pago 99"))
            return "PUE-99 Ingreso";

        // The cash rule splits on whether the same text also mentions "Ingreso". Otherwise it is
        // labelled as a payment.
        if (text.Contains(
            "forma pago 01-Efectivo es mayor a $2000.00"))
            return text.Contains("Ingreso")
                ? "Efectivo >$2000 Ingreso"
                : "Efectivo >$2000 Pago";

        if (text.Contains("UsoCFD incorrecto"))
            return "UsoCFD incorrecto";

        if (text.Contains("no contiene CFDIs relacionados"))
            return "Sin CFDIs relacionados";

        if (text.Contains("Falta desglose de IVA Trasladado"))
            return "Falta desglose IVA";

        if (text.Contains("NoObjeto y SiObjeto"))
            return "NoObjeto/SiObjeto";

        if (text.Contains("combustible en efectivo"))
            return "Combustible en efectivo";

        // Both substrings must be present for the RESICO label.
        if (text.Contains("RESICO") && text.Contains("no contiene retencion 1.25"))
            return "RESICO sin ret. ISR";

        if (text.Contains("Metodo de Pago PPD"))
            return "PPD Egresos";

        if (text.Contains("Cancelaciones posteriores"))
            return "Cancelación Extemporánea";

        if (text.Contains("Sustitución de los CFDI previos"))
            return "Error de Sustitución";

        return text;
    }

    /// <summary>
    /// Matches on the field name with "SinRiesgoF" removed, then appends a suffix when the original
    /// name ended with it. Example: "IvaTSinRiesgoF" gives "IVA trasladado · sin riesgo fiscal".
    /// Unknown names come back unchanged, suffix text included.
    /// </summary>
    public static string FieldLabel(string field) =>
        field.Replace("SinRiesgoF", "") switch
        {
            "SubTotal" => "Subtotal" + Suffix(field),
            "Descuento" => "Descuento" + Suffix(field),
            "SubTotalNeto" => "Subtotal neto" + Suffix(field),
            "IvaT" => "IVA trasladado" + Suffix(field),
            "IepsT" => "IEPS trasladado" + Suffix(field),
            "LocalesT" => "Locales trasladados" + Suffix(field),
            "IvaR" => "IVA retenido" + Suffix(field),
            "IepsR" => "IEPS retenido" + Suffix(field),
            "IsrR" => "ISR retenido" + Suffix(field),
            "LocalesR" => "Locales retenidos" + Suffix(field),
            "NominaR" => "ISR de nómina" + Suffix(field),
            "IvaRetPag" => "IVA retenido en pagos" + Suffix(field),
            "IsrRetPag" => "ISR retenido en pagos" + Suffix(field),
            _ => field
        };

    private static string Suffix(string field) =>
        field.EndsWith("SinRiesgoF", StringComparison.Ordinal)
            ? " · sin riesgo fiscal"
            : "";

    /// <summary>
    /// Produces four KPIs in this order: issued current, issued cancelled, received current,
    /// received cancelled, over periods 1 to 12. Each cancelled KPI's caption carries the
    /// direction's CancellationRate formatted as a percentage.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> StatusKpis(IReadOnlyList<oDashREstatus> rows) =>
        new[]{"Emitidos","Recibidos"}
            .SelectMany(direction => new[]
            {
                new DashboardKpi(
                    direction + " vigentes",
                    rows.Where(x =>
                            x.Tipo == direction &&
                            x.Periodo is >= 1 and <= 12)
                        .Sum(x => x.Vigentes),
                    "N0",
                    direction == "Emitidos"
                        ? "primary"
                        : "income",
                    "CFDI del ejercicio"),

                new DashboardKpi(
                    direction + " cancelados",
                    rows.Where(x =>
                            x.Tipo == direction &&
                            x.Periodo is >= 1 and <= 12)
                        .Sum(x => x.Cancelados),
                    "N0",
                    "payroll",
                    "Tasa de cancelación " +
                    CancellationRate(rows, direction).ToString("P2"))
            })
            .ToArray();

    /// <summary>
    /// Main values are the yearly totals from Income, with Gastos already made positive. The
    /// secondary value is the amount of the first row matching the type and the chosen period,
    /// sign-flipped for Gastos, or 0 when no row matches.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> IncomeKpis(
        IReadOnlyList<oDashRIngresosGastos> rows,
        string field,
        int period) =>
        Income(rows, field)
            .Select(metric => new DashboardKpi(
                metric.Label,
                metric.Value,
                "C2",
                metric.Label == "Ingresos"
                    ? "primary"
                    : "cost",
                "Acumulado del ejercicio",
                rows.Where(x => x.Tipo == metric.Label && x.Periodo == period)
                    .Select(x => Amount(x, field))
                    .FirstOrDefault() * (metric.Label == "Gastos" ? -1 : 1),
                $"Período {period:00}"))
            .ToArray();

    /// <summary>
    /// One KPI per tax field without the SinRiesgoF suffix, with the issued total as the value and
    /// the received total as the secondary. Both lists come from the same field set, so Single
    /// always finds exactly one label. The received totals are recomputed for every item. Colours
    /// cycle through the palette by index, so the sixth field reuses "primary".
    /// </summary>
    public static IReadOnlyList<DashboardKpi> TaxKpis(
        IReadOnlyList<oDashRDistribucionFiscal> rows)
    {
        string[] palette =
        [
            "primary",
            "income",
            "expense",
            "payment",
            "payroll"
        ];

        return [.. TaxTotals(rows, "Emitidos")
            .Select((metric, index) => new DashboardKpi(
                FieldLabel(metric.Label),
                metric.Value,
                "C2",
                palette[index % palette.Length],
                "Emitidos",
                TaxTotals(rows, "Recibidos")
                    .Single(x => x.Label == metric.Label)
                    .Value,
                "Recibidos"))];
    }

    /// <summary>
    /// A count KPI and an amount KPI for each of Clientes and Proveedores, over all rows with no
    /// period filter.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> EfosKpis(
        IReadOnlyList<oDashREFOS> rows) =>
        new[]{"Clientes","Proveedores"}
            .SelectMany(direction => new[]
            {
                new DashboardKpi(
                    "EFOS · " + direction,
                    rows.Where(x => x.Tipo == direction)
                        .Sum(x => x.nEFOS),
                    "N0",
                    direction == "Clientes"
                        ? "expense"
                        : "payroll",
                    "RFC reportados"),

                new DashboardKpi(
                    "Monto · " + direction,
                    rows.Where(x => x.Tipo == direction)
                        .Sum(x => x.Monto),
                    "C2",
                    direction == "Clientes"
                        ? "primary"
                        : "income",
                    "Facturación reportada")
            })
            .ToArray();

    public static IReadOnlyList<DashboardKpi> RiskKpis(
        IReadOnlyList<oDashRRiesgosFiscales> rows)
    {
        // Only periods 1 to 12 count. The total KPI equals the issued and received KPIs added
        // together.
        var rowsKpi =
            rows
                .Where(x =>
                    x.Periodo is >= 1 and <= 12)
                .ToArray();

        return [
            new DashboardKpi(
                "Alertas totales",
                rowsKpi.Sum(x => (decimal)x.Emitidos + x.Recibidos),
                "N0",
                "payroll",
                "Incidencias del ejercicio"
            ),

            new DashboardKpi(
                "Alertas · Emitidos",
                rowsKpi.Sum(x => x.Emitidos),
                "N0",
                "issued",
                "CFDI emitidos"
            ),

            new DashboardKpi(
                "Alertas · Recibidos",
                rowsKpi.Sum(x => x.Recibidos),
                "N0",
                "received",
                "CFDI recibidos"
            )
        ];
    }

    /// <summary>
    /// Uses the raw Categoria, without RiskAlias. Categories totalling zero are skipped, and ties
    /// go to the name that sorts first. Example: A=5 and B=5 gives "A". With no category left, it
    /// returns "Sin riesgos".
    /// </summary>
    public static string LeadingRisk(IReadOnlyList<oDashRRiesgosFiscales> rows) =>
        rows
            .Where(x =>
                x.Periodo is >= 1 and <= 12)
            .GroupBy(x => x.Categoria)
            .Select(g => new
            {
                Name = g.Key,
                Count = g.Sum(x => (decimal)x.Emitidos + x.Recibidos)
            })
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Name)
            .FirstOrDefault()?.Name ?? "Sin riesgos";

    /// <summary>
    /// MonthlyIncome has already flipped the sign of Gastos. Example: Ingresos 1000 and raw Gastos
    /// -300 give columns 1000 and 300 and a Saldo of 700.
    /// </summary>
    public static IReadOnlyList<DashboardSeries> IncomeChart(
        IReadOnlyList<oDashRIngresosGastos> rows,
        string field) =>
        BalanceChart(MonthlyIncome(rows, field), "Ingresos", "Gastos");

    public static IReadOnlyList<DashboardSeries> TaxChart(
        IReadOnlyList<oDashRDistribucionFiscal> rows,
        string field)
    {
        // Produces 24 metrics labelled "MM · Emitidos" and "MM · Recibidos". Received amounts are
        // negated, so their column points the other way. The saldo in BalanceChart uses the
        // absolute value, so month 3 with issued 800 and received 500 shows -500 and a saldo of
        // 300.
        var data = Enumerable.Range(1, 12)
            .SelectMany(
                month => new[]
                {
                    "Emitidos", "Recibidos"
                },
                (month, direction) => new DashboardMetric(
                    $"{month:00} · {direction}",
                    rows.Where(x =>
                            x.Periodo == month &&
                            x.Tipo == direction)
                        .Sum(x => Amount(x, field)) *
                    (direction == "Recibidos" ? -1 : 1)))
            .ToArray();

        return BalanceChart(data, "Emitidos", "Recibidos");
    }

    /// <summary>
    /// Reads each month's value back by its "MM · first" and "MM · second" label. A missing label
    /// gives 0, so every series always has twelve values. Saldo is the first value minus the
    /// absolute second value, index by index.
    /// </summary>
    private static IReadOnlyList<DashboardSeries> BalanceChart(
        IReadOnlyList<DashboardMetric> data,
        string first,
        string second)
    {
        var values = Enumerable.Range(1, 12)
            .Select(m =>
                data.FirstOrDefault(x => x.Label == $"{m:00} · {first}")?.Value ?? 0)
            .ToArray();

        var outgoing = Enumerable.Range(1, 12)
            .Select(m =>
                data.FirstOrDefault(x => x.Label == $"{m:00} · {second}")?.Value ?? 0)
            .ToArray();

        return
        [
            new DashboardSeries(first, values, "column", "primary"),
            new DashboardSeries(second, outgoing, "column", "cost"),
            new DashboardSeries(
                "Saldo",
                values.Select((amount, index) =>
                        amount - Math.Abs(outgoing[index]))
                    .ToArray(),
                "line",
                "balance")
        ];
    }

    /// <summary>
    /// Nets each tax across both directions and takes the absolute total, with no period filter.
    /// IVA, for example, is the sum of IvaT - IvaR + IvaRetPag over all rows.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> FiscalDistribution(
        IReadOnlyList<oDashRDistribucionFiscal> rows)
    {
        var source = rows
            .Where(x => x.Tipo is "Emitidos" or "Recibidos")
            .ToArray();

        return
        [
            new(
                "IVA",
                Math.Abs(source.Sum(x =>
                    x.IvaT - x.IvaR + x.IvaRetPag))),

            new(
                "IEPS",
                Math.Abs(source.Sum(x =>
                    x.IepsT - x.IepsR))),

            new(
                "ISR",
                Math.Abs(source.Sum(x =>
                    x.NominaR + x.IsrR + x.IsrRetPag))),

            new(
                "Locales trasladados",
                Math.Abs(source.Sum(x => x.LocalesT))),

            new(
                "Locales retenidos",
                Math.Abs(source.Sum(x => x.LocalesR)))
        ];
    }

    /// <summary>
    /// Normalises the voucher type: null becomes "Sin efecto", then the text is uppercased with the
    /// invariant culture, trimmed and de-duplicated. The result is sorted with the default string
    /// comparer. RiskEffectChart relies on this exact order.
    /// </summary>
    public static IReadOnlyList<string> RiskEffects(
        IReadOnlyList<oDashRRiesgosFiscales> rows) =>
        rows
            .Select(x =>
                (x.TipoDeComprobante ?? "Sin efecto")
                    .ToUpperInvariant()
                    .Trim())
            .Distinct()
            .Order()
            .ToArray();

    /// <summary>
    /// Returns two series, issued then received. Their values line up by position with RiskEffects,
    /// and each row's type is normalised the same way so it matches its effect label. If either
    /// normalisation changes alone, columns shift or sum to zero. No period filter is applied.
    /// </summary>
    public static IReadOnlyList<DashboardSeries> RiskEffectChart(
        IReadOnlyList<oDashRRiesgosFiscales> rows) =>
        new[]
        {
            false,
            true
        }
        .Select(received =>
            new DashboardSeries(
                received ? "Recibidos" : "Emitidos",

                RiskEffects(rows).Select(effect =>
                        (decimal)rows
                            .Where(x =>
                                (x.TipoDeComprobante ?? "Sin efecto")
                                    .ToUpperInvariant()
                                    .Trim()
                                == effect)
                            .Sum(x =>
                                received
                                    ? x.Recibidos
                                    : x.Emitidos))
                    .ToArray(),

                "column",
                received ? "received" : "issued"))
        .ToArray();

    /// <summary>
    /// One line series per voucher effect, grouped on the uppercased effect with null read as "Sin
    /// efecto" and no trimming. Each series holds twelve monthly sums of either cancelled or
    /// current counts, and no colour is set.
    /// </summary>
    public static IReadOnlyList<DashboardSeries> MonthlyStatus(
        IReadOnlyList<oDashREstatus> rows,
        string direction,
        bool cancelled) =>
        rows
            .Where(x => x.Tipo == direction &&
                        x.Periodo is >= 1 and <= 12)
            .GroupBy(x => (x.EfectoComprobante ?? "Sin efecto").ToUpperInvariant())
            .Select(g => new DashboardSeries(
                g.Key,
                Enumerable.Range(1, 12)
                    .Select(month => (decimal)g
                        .Where(x => x.Periodo == month)
                        .Sum(x => cancelled ? x.Cancelados : x.Vigentes))
                    .ToArray(),
                "line",
                null))
            .ToArray();

    /// <summary>
    /// Two line series, issued and received, with twelve monthly sums each. Rows outside 1 to 12
    /// never match a month.
    /// </summary>
    public static IReadOnlyList<DashboardSeries> MonthlyRisks(
        IReadOnlyList<oDashRRiesgosFiscales> rows) =>
        new[] { false, true }
            .Select(received => new DashboardSeries(
                received ? "Recibidos" : "Emitidos",
                Enumerable.Range(1, 12)
                    .Select(month => (decimal)rows
                        .Where(x => x.Periodo == month)
                        .Sum(x => received ? x.Recibidos : x.Emitidos))
                    .ToArray(),
                "line",
                null))
            .ToArray();



    /// <summary>
    /// Skips the SinRiesgoF twins and sums each field's absolute value row by row, so rows of 100
    /// and -30 total 130. Field order follows TaxFields.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> TaxTotals(
        IReadOnlyList<oDashRDistribucionFiscal> rows,
        string direction) =>
        TaxFields
            .Where(f=> !f.EndsWith("SinRiesgoF", StringComparison.Ordinal))
            .Select(field => new DashboardMetric(
                field,
                rows.Where(x =>
                        x.Tipo == direction &&
                        x.Periodo is >= 1 and <= 12)
                    .Sum(x => Math.Abs(Amount(x, field)))))
            .ToArray();


    /// <summary>
    /// The rate is cancelled divided by current, not by the total, so it can exceed 1. Example: 5
    /// cancelled against 200 current gives 0.025. It is 0 when the current count is zero or
    /// negative.
    /// </summary>
    public static decimal CancellationRate(
        IReadOnlyList<oDashREstatus> rows,
        string direction)
    {
        var directionRows = rows
            .Where(x => x.Tipo == direction &&
                        x.Periodo is >= 1 and <= 12)
            .ToArray();

        var vigentes = directionRows.Sum(x => x.Vigentes);

        return vigentes <= 0
            ? 0m
            : (decimal)directionRows.Sum(x => x.Cancelados) / vigentes;
    }

    /// <summary>
    /// Groups on the raw EfectoComprobante, unlike MonthlyStatus, so case or null differences
    /// produce separate groups.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> StatusEffects(
        IReadOnlyList<oDashREstatus> rows,
        string direction,
        bool cancelled) =>
        rows
            .Where(x => x.Tipo == direction &&
                        x.Periodo is >= 1 and <= 12)
            .GroupBy(x => x.EfectoComprobante)
            .Select(g => new DashboardMetric(
                g.Key,
                g.Sum(x => cancelled ? x.Cancelados : x.Vigentes)))
            .ToArray();

    /// <summary>
    /// Keeps rows with at least one EFOS and groups them by Situacion. The money flag picks summed
    /// Monto over summed counts.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> Efos(
        IReadOnlyList<oDashREFOS> rows,
        string direction,
        bool money) =>
        [.. rows
            .Where(x => x.Tipo == direction && x.nEFOS > 0)
            .GroupBy(x => x.Situacion)
            .Select(g => new DashboardMetric(
                g.Key,
                money ? g.Sum(x => x.Monto) : g.Sum(x => x.nEFOS)))];

    /// <summary>
    /// "Mes" groups by the two-digit period, "Comprobante" by the raw voucher type, and any other
    /// value by Categoria. Groups keep first-appearance order.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> Risks(
        IReadOnlyList<oDashRRiesgosFiscales> rows,
        string grouping,
        bool received) =>
        rows
            .Where(x =>
                x.Periodo is >= 1 and <= 12)
            .GroupBy(x => grouping switch
            {
                "Mes" => x.Periodo.ToString("00"),
                "Comprobante" => x.TipoDeComprobante,
                _ => x.Categoria
            })
            .Select(g => new DashboardMetric(
                g.Key,
                g.Sum(x => received ? x.Recibidos : x.Emitidos)))
            .ToArray();

    /// <summary>
    /// The same four totals as StatusKpis, returned as plain metrics.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> Status(IReadOnlyList<oDashREstatus> rows) =>
        new[]{"Emitidos","Recibidos"}.SelectMany(direction => new[]
        {
            new DashboardMetric(direction + " vigentes",
                rows.Where(x=>x.Tipo==direction && x.Periodo is >= 1 and <= 12).Sum(x=>x.Vigentes)),
            new DashboardMetric(direction + " cancelados",
                rows.Where(x=>x.Tipo==direction && x.Periodo is >= 1 and <= 12).Sum(x=>x.Cancelados))
        }).ToArray();

    /// <summary>
    /// Counts every positive period, with no upper bound of 12, and flips the sign of Gastos.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> Income(
        IReadOnlyList<oDashRIngresosGastos> rows, string field) =>
        new[]{"Ingresos","Gastos"}.Select(direction => new DashboardMetric(
            direction,
            rows.Where(x=>x.Tipo==direction && x.Periodo > 0).Sum(x=>Amount(x,field))
            * (direction=="Gastos" ? -1 : 1))).ToArray();

    /// <summary>
    /// Emits 24 "MM · Ingresos"/"MM · Gastos" metrics in month order, with Gastos negated, for
    /// BalanceChart to read.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> MonthlyIncome(
        IReadOnlyList<oDashRIngresosGastos> rows, string field) =>
        Enumerable.Range(1,12)
            .SelectMany(month => new[]{"Ingresos","Gastos"},(month,direction)=>
                new DashboardMetric($"{month:00} · {direction}",
                    rows.Where(x=>x.Periodo==month && x.Tipo==direction)
                        .Sum(x=>Amount(x,field))*(direction=="Gastos"?-1:1)))
            .ToArray();

    /// <summary>
    /// One metric per period and direction that has rows, ordered by period, with no sign change.
    /// Months without rows are absent rather than zero.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> Taxes(
        IReadOnlyList<oDashRDistribucionFiscal> rows, string field) =>
        rows.Where(x=>x.Periodo is >= 1 and <= 12)
            .GroupBy(x => new { x.Periodo, x.Tipo })
            .OrderBy(x=>x.Key.Periodo)
            .Select(g=>new DashboardMetric(
                $"{g.Key.Periodo:00} · {g.Key.Tipo}",
                g.Sum(x=>Amount(x,field)))).ToArray();

   

    /// <summary>
    /// Monthly amounts of one tax in one direction: first with the fiscal-risk items, then its
    /// SinRiesgoF twin without them. Either name of the pair may be passed.
    /// </summary>
    public static IReadOnlyList<DashboardSeries> TaxRiskComparison(
        IReadOnlyList<oDashRDistribucionFiscal> rows, string field, string direction)
    {
        // Stripping the suffix first lets either name of the pair produce the same two series.
        var name = field.Replace("SinRiesgoF", "");
        // A name that is not a decimal property of the row type makes Amount throw.
        decimal[] Monthly(string f) => Enumerable.Range(1, 12)
            .Select(m => rows.Where(x => x.Periodo == m && x.Tipo == direction).Sum(x => Amount(x, f))).ToArray();
        return [new(name, Monthly(name), "column"), new(name + "SinRiesgoF", Monthly(name + "SinRiesgoF"), "column")];
    }

    /// <summary>
    /// Looks up the property on every call. A missing property leaves property null, which fails
    /// the type test the same way a non-decimal or nullable decimal does, so GetValue only runs on
    /// a decimal property.
    /// </summary>
    private static decimal Amount<T>(T row, string field)
    {
        var property = typeof(T).GetProperty(field);
        if (property?.PropertyType != typeof(decimal))
            throw new WorkflowException("Selecciona un importe válido.");
        return (decimal)property.GetValue(row)!;
    }

    /// <summary>
    /// Computed once when the class initialises. These lists hold only decimal property names, in
    /// reflection order, and TaxFields also includes the SinRiesgoF twins.
    /// </summary>
    public static IReadOnlyList<string> IncomeFields { get; } =
        [.. typeof(oDashRIngresosGastos).GetProperties().Where(p=>p.PropertyType==typeof(decimal)).Select(p=>p.Name)];
    public static IReadOnlyList<string> TaxFields { get; } =
        [.. typeof(oDashRDistribucionFiscal).GetProperties().Where(p=>p.PropertyType==typeof(decimal)).Select(p=>p.Name)];
}
