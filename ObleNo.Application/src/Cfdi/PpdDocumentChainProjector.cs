/*
 * Groups PPD visor rows into chains keyed by the originating UUID, then filters, totals and
 * summarizes them for display. Build calls Create once per group; Create dedupes and orders the
 * rows, builds nodes through Node and computes signed totals and the incident flag. Filter, Kpis
 * and Summaries each work on chains Build produced.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
namespace ObleNo.Application.Cfdi;
public static class PpdDocumentChainProjector
{
    /// <summary>
    /// Rows with neither UUID nor UuidO are dropped, so RootUuid always has a non-blank value to
    /// trim. Incident chains come first, then chains sort by the root's FechaCFDI compared as text,
    /// not as dates.
    /// </summary>
    public static IReadOnlyList<PpdChainGroup> Build(IReadOnlyList<olstVisorSATInresosPPDR> rows)
        => rows.Where(x => !string.IsNullOrWhiteSpace(x.UUID) || !string.IsNullOrWhiteSpace(x.UuidO))
            .GroupBy(RootUuid, StringComparer.OrdinalIgnoreCase)
            .Select(Create)
            .OrderByDescending(x => x.HasIncident)
            .ThenByDescending(x => x.Root.Source.FechaCFDI, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static IReadOnlyList<PpdChainGroup> Filter(IReadOnlyList<PpdChainGroup> chains, PpdChainFilter filter)
    {
        var search = filter.Search.Trim();
        return chains.Where(chain => (filter.Status == "Todos" || filter.Status == "Incidencias" == chain.HasIncident)
            && (search.Length == 0 || chain.Nodes.Any(node => Matches(node.Source, search)))).ToArray();
    }

    /// <summary>
    /// Balance is summed with its sign; the credit and payment cards add the absolute values Create
    /// stored.
    /// </summary>
    public static IReadOnlyList<DashboardKpi> Kpis(IReadOnlyList<PpdChainGroup> chains) =>
    [
        new("Cadenas PPD", chains.Count, "N0", "primary", "Facturas con documentos relacionados"),
        new("Facturado", chains.Sum(x => x.InvoiceTotal), "C2", "income", "CFDI de ingreso PPD"),
        new("Pagos aplicados", chains.Sum(x => x.PaymentTotal), "C2", "balance", "Complementos de pago relacionados"),
        new("Notas de crédito", chains.Sum(x => x.CreditTotal), "C2", "expense", "CFDI de egreso relacionados"),
        new("Saldo conciliatorio", chains.Sum(x => x.Balance), "C2", "violet", "Suma con el signo entregado por la API"),
        new("Incidencias", chains.Count(x => x.HasIncident), "N0", "coral", "Cadenas fuera de la tolerancia de ±1")
    ];

    public static IReadOnlyList<PpdChainSummary> Summaries(IReadOnlyList<PpdChainGroup> chains) =>
        chains.Select(x => new PpdChainSummary(x.RootUuid, x.Root.Source.Serie, x.Root.Source.Folio, x.Status, x.InvoiceTotal,
            x.CreditTotal, x.PaymentTotal, x.Balance, x.Nodes.Count)).ToArray();

    static PpdChainGroup Create(IGrouping<string, olstVisorSATInresosPPDR> group)
    {
        // Rows sharing type and UUID, ignoring case, collapse to the first one, then sort I, E, P,
        // others, and by FechaCFDI text within a type.
        var distinctRows = group.GroupBy(x => x.TipoDeComprobante + "|" + x.UUID, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => EffectOrder(x.TipoDeComprobante))
            .ThenBy(x => x.FechaCFDI, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var nodes = distinctRows.Select((row, index) => Node(row, group.Key, index)).ToArray();
        var invoice = distinctRows.Where(x => x.TipoDeComprobante == "I").Sum(x => x.Total);
        var credit = distinctRows.Where(x => x.TipoDeComprobante == "E").Sum(x => x.Total);
        var payment = distinctRows.Where(x => x.TipoDeComprobante == "P").Sum(x => x.Total);
        // Credit and payment keep their delivered sign here: invoice 1000, credit -100 and payment
        // -899.50 give 0.50, within tolerance, and the group stores credit 100 and payment 899.50.
        var balance = invoice + credit + payment;
        // One row with DiferenciaValidacion beyond ±1 marks the chain even when the balance is
        // within tolerance.
        var incident = Math.Abs(balance) > 1 || distinctRows.Any(x => Math.Abs(x.DiferenciaValidacion) > 1);
        var root = distinctRows.FirstOrDefault(x => x.TipoDeComprobante == "I") ?? distinctRows[0];
        var rootNumber = string.IsNullOrWhiteSpace(root.Serie) && string.IsNullOrWhiteSpace(root.Folio) ? Short(group.Key)
            : (root.Serie + " " + root.Folio).Trim();
        return new(group.Key, rootNumber, nodes, invoice, Math.Abs(credit), Math.Abs(payment), balance, incident);
    }

    static PpdChainDocument Node(olstVisorSATInresosPPDR row, string rootUuid, int index)
    {
        var type = row.TipoDeComprobante;
        var typeName = type switch { "I" => "Factura PPD", "E" => "Nota de crédito", "P" => "Complemento de pago", _ => "CFDI relacionado" };
        var number = string.IsNullOrWhiteSpace(row.Serie) && string.IsNullOrWhiteSpace(row.Folio) ? Short(row.UUID ?? string.Empty)
            : (row.Serie + " " + row.Folio).Trim();
        // The index keeps node ids unique within a chain even when UUID is blank.
        return new(type + "-" + row.UUID + "-" + index, rootUuid, type, typeName, number, row.Total,
            row.EstadoComprobante, row);
    }

    static string RootUuid(olstVisorSATInresosPPDR row) => string.IsNullOrWhiteSpace(row.UuidO) ? row.UUID.Trim() : row.UuidO.Trim();
    static bool Matches(olstVisorSATInresosPPDR row, string value) => Contains(row.UUID, value) || Contains(row.UuidO, value)
        || Contains(row.Serie, value) || Contains(row.Folio, value) || Contains(row.EmisorRFC, value)
        || Contains(row.ReceptorRFC, value) || Contains(row.EmisorNombre, value) || Contains(row.ReceptorNombre, value);
    static bool Contains(string? source, string value) => source?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false;
    static int EffectOrder(string? effect) => effect switch { "I" => 0, "E" => 1, "P" => 2, _ => 3 };
    /// <summary>
    /// A 36-character UUID becomes its first 8 characters, an ellipsis and its last 4.
    /// </summary>
    static string Short(string value) => value.Length <= 12 ? value : value[..8] + "…" + value[^4..];
}
