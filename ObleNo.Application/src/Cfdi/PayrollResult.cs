/*
 * Holds one payroll query reply and derives the views the UI reads from it. Null lists become
 * empty. The grid columns are the row properties with any populated value. Twelve month summaries
 * count receipts and sum group amounts, and the KPIs total those summaries.
 */
using System.Reflection;
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;

public sealed class PayrollResult
{
    public PayrollResult(lstVisorSATNominasR data, PayrollFilter filter)
    {
        Filter = filter;
        Rows = data.olstVisorSATNominasColumnas ?? [];
        Analytical = data.olstVisorSATNominasAnalitica ?? [];
        Groups = data.olstVisorSATNominasGrupos ?? [];
        // A property is kept if at least one row has a populated value for it, so with no rows the
        // column list is empty.
        IntegrationColumns = typeof(olstVisorSATNominas).GetProperties()
            .Where(p => Rows.Any(row => Populated(p.GetValue(row))))
            .Select(p => p.Name)
            .ToArray();
        var analyticMonths = Analytical.ToLookup(x => x.NominaPeriodoPago);
        var groups = Groups.ToLookup(x => x.NominaPeriodoPago);
        // Exactly months 1 to 12 are built. Groups or rows with any other payment period never
        // reach Months or the KPIs.
        Months = Enumerable.Range(1, 12).Select(month => {
            var rows = analyticMonths[month].ToArray();
            // A month with no analytical rows reports 0 for every group, even when group amounts
            // exist for it.
            decimal Amount(string group) => rows.Length == 0
                ? 0m
                : groups[month].Where(x => x.Grupo == group).Sum(x => x.Importe);
            // Receipts are the distinct UUIDs among that month's analytical rows, so two rows
            // sharing one UUID count once.
            return new PayrollMonth(month, rows.Select(x => x.UUID).Distinct().Count(),
                Amount("Percepciones"), Amount("OtrosPagos"), Amount("Deducciones"), Amount("Subsidio"), Amount("ISR"));
        }).ToArray();
    }

    /// <summary>
    /// Zero numbers and blank strings count as empty. Any other non-null type, including a boolean
    /// false or a date, counts as populated.
    /// </summary>
    private static bool Populated(object? value) => value switch {
        null => false,
        string text => !string.IsNullOrWhiteSpace(text),
        decimal number => number != 0,
        int number => number != 0,
        double number => number != 0,
        float number => number != 0,
        _ => true
    };

    public PayrollFilter Filter { get; }
    public IReadOnlyList<olstVisorSATNominas> Rows { get; }
    public IReadOnlyList<olstVisorSATNominasD> Analytical { get; }
    public IReadOnlyList<olstVisorSATNominasGrupos> Groups { get; }
    public IReadOnlyList<string> IntegrationColumns { get; }
    public IReadOnlyList<PayrollMonth> Months { get; }
    public IReadOnlyList<olstVisorSATNominas> Details(int month) =>
        Rows.Where(x => x.NominaPeriodoPago == month).ToArray();
    public IReadOnlyList<olstVisorSATNominasGrupos> Breakdown(int month) =>
        Groups.Where(x => x.NominaPeriodoPago == month).ToArray();
    /// <summary>
    /// A null month returns the whole analytical list itself, not a filtered copy.
    /// </summary>
    public IReadOnlyList<olstVisorSATNominasD> Analysis(int? month) => month is null
        ? Analytical
        : Analytical.Where(x => x.NominaPeriodoPago == month).ToArray();
    /// <summary>
    /// The KPIs are rebuilt on every read by summing the twelve month summaries.
    /// </summary>
    public IReadOnlyList<DashboardKpi> Kpis => [
        new("Recibos", Months.Sum(x => x.Receipts), "N0", "balance", "UUID distintos de cada mes de pago"),
        new("Percepciones", Months.Sum(x => x.Perceptions), "C2", "income", "Acumulado de percepciones"),
        new("Otros pagos", Months.Sum(x => x.OtherPayments), "C2", "primary", "Acumulado de otros pagos"),
        new("Deducciones", Months.Sum(x => x.Deductions), "C2", "coral", "Acumulado de deducciones"),
        new("Subsidio", Months.Sum(x => x.Subsidy), "C2", "balance", "Acumulado del grupo Subsidio"),
        new("ISR", Months.Sum(x => x.Isr), "C2", "expense", "Acumulado del grupo ISR")
    ];
}
