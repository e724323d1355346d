/*
 * Two plain records carry table lines and user selections, and a result class wraps the API's
 * transferred-tax data together with its filter. Rows feeds the amount lookup, the grouped table
 * and the KPI cards, and all of them are recomputed on every read.
 */
using System.Text.Json.Serialization;

namespace ObleNo.Application.Cfdi;

public sealed record TransferredTaxLine(string Tax, string Kind, string Concept, decimal Issued, decimal Received);
public sealed record TransferredTaxSelection(string Tax, string Concept, string Direction, decimal Rate, decimal Amount);

/// <summary>Convierte el resultado canónico en cuadro y KPIs por impuesto y dirección.</summary>
public sealed class TransferredTaxesResult
{
    public TransferredTaxesResult(CalnoTia.Objetos.VisorImpuestos.lstVisorCfdiImpuestosT data, TransferredTaxesFilter filter)
    {
        // Missing lists become empty arrays, so the properties and the sums below never see null.
        Filter = filter; Rows = data.lstAcumulados ?? []; Incomes = data.lstVisorSATIngresos ?? []; Payments = data.lstVisorSATPagos ?? [];
    }
    public TransferredTaxesFilter Filter { get; }
    public IReadOnlyList<CalnoTia.Objetos.VisorImpuestos.oVisorCfdiImpuestosT> Rows { get; }
    public IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATIngresosRDetalle> Incomes { get; }
    public IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle> Payments { get; }
    /// <summary>
    /// Sums Importe over rows whose tax, amount kind and direction all match exactly; no match
    /// yields zero.
    /// </summary>
    public decimal Amount(string tax, string kind, string direction) => Rows.Where(x => x.TipoImpuesto == tax && x.TipoImpuestoImporte == kind && x.TipoConsulta == direction).Sum(x => x.Importe);
    /// <summary>
    /// One line per tax, kind and concept. For example, rows of 100 Emitidos and 40 Recibidos in
    /// one group give Issued 100 and Received 40, and any other direction value counts in neither.
    /// </summary>
    public IReadOnlyList<TransferredTaxLine> Lines => Rows.GroupBy(x => new { x.TipoImpuesto, Kind = x.TipoImpuestoImporte, x.Concepto }).OrderBy(x => x.Key.TipoImpuesto).ThenBy(x => x.Key.Kind).ThenBy(x => x.Key.Concepto).Select(x => new TransferredTaxLine(x.Key.TipoImpuesto, x.Key.Kind, x.Key.Concepto, x.Where(y => y.TipoConsulta == "Emitidos").Sum(y => y.Importe), x.Where(y => y.TipoConsulta == "Recibidos").Sum(y => y.Importe))).ToArray();
    /// <summary>
    /// The IVA cards filter by tax and kind, but the IEPS and local cards match only on concept and
    /// direction.
    /// </summary>
    public IReadOnlyList<DashboardKpi> Kpis =>
    [
        new("IVA emitido", Amount("IVA","Impuesto","Emitidos"), "C2","income"), new("IVA recibido", Amount("IVA","Impuesto","Recibidos"), "C2","expense"),
        new("IEPS emitido", Rows.Where(x=>x.Concepto=="Impuesto IEPS" && x.TipoConsulta=="Emitidos").Sum(x=>x.Importe), "C2","warning"), new("IEPS recibido", Rows.Where(x=>x.Concepto=="Impuesto IEPS" && x.TipoConsulta=="Recibidos").Sum(x=>x.Importe), "C2","primary"),
        new("Impuestos locales emitidos", Rows.Where(x=>x.Concepto=="Impuesto Local" && x.TipoConsulta=="Emitidos").Sum(x=>x.Importe), "C2","success"), new("Impuestos locales recibidos", Rows.Where(x=>x.Concepto=="Impuesto Local" && x.TipoConsulta=="Recibidos").Sum(x=>x.Importe), "C2","success")
    ];
}
