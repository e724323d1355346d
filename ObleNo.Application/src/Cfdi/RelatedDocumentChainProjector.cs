/*
 * Groups relation rows into chains, one chain for each distinct referenced UUID. UUIDs are trimmed
 * and compared without regard to case. For each root, Create picks the row that describes the root
 * itself and collects the distinct documents that point to it. When no row describes the root, a
 * placeholder income document stands in, and the chain records that the root was not found. Build
 * then drops chains without relations and orders the rest.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Construye raíces navegables y conserva filas indisponibles como evidencia visible.
/// </summary>
public static class RelatedDocumentChainProjector
{
    /// <summary>
    /// Blank, "-" and "—" references are discarded before roots are formed. Chains are sorted by
    /// relation count, largest first, and then by key. Each root rescans every row in Create.
    /// </summary>
    public static IReadOnlyList<RelatedDocumentChain> Build(
        IReadOnlyList<oVisorCfdiDocumentosRelacionados> rows) => rows
        .Select(row => Normalize(row.UUIDRelacion))
        .Where(IsUuid)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray()
        .Select(root => Create(root, rows))
        .Where(chain => chain.Relations.Count > 0)
        .OrderByDescending(chain => chain.Relations.Count)
        .ThenBy(chain => chain.Key, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private static RelatedDocumentChain Create(
        string root,
        IReadOnlyList<oVisorCfdiDocumentosRelacionados> rows)
    {
        // Boolean keys sort true first, so income rows win, then non-cancelled ones. For example,
        // an "E" Vigente row and an "I" Cancelado row for the same root give the "I" row. The
        // result is null when the root never appears as a UUID.
        var rootRow = rows.Where(row =>
                Normalize(row.UUID).Equals(root, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(row => IsIncome(row.TipoDeComprobante))
            .ThenByDescending(row => !IsCancelled(row.EstadoComprobante))
            .FirstOrDefault();
        // Self-references and rows whose own UUID is blank or a dash are excluded. A relating
        // document listed several times keeps only its first row.
        var relations = rows.Where(row =>
                Normalize(row.UUIDRelacion).Equals(
                    root,
                    StringComparison.OrdinalIgnoreCase) &&
                IsUuid(Normalize(row.UUID)) &&
                !Normalize(row.UUID).Equals(root, StringComparison.OrdinalIgnoreCase))
            .GroupBy(row => Normalize(row.UUID), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // The last argument tells whether a real root row was found.
        return new RelatedDocumentChain(
            root,
            rootRow ?? Placeholder(root, relations.FirstOrDefault()),
            relations,
            rootRow is not null);
    }

    /// <summary>
    /// The state comes from the first relation's EstadoComprobanteRelacion, or "Vigente" when there
    /// is no relation or that value is null.
    /// </summary>
    private static oVisorCfdiDocumentosRelacionados Placeholder(
        string root,
        oVisorCfdiDocumentosRelacionados? relation) => new()
        {
            UUID = root,
            TipoDeComprobante = "I",
            EstadoComprobante = relation?.EstadoComprobanteRelacion ?? "Vigente",
        };

    /// <summary>
    /// True for a trimmed "I" or for any text containing "ingreso". Null gives false.
    /// </summary>
    private static bool IsIncome(string value) =>
        value?.Trim().Equals("I", StringComparison.OrdinalIgnoreCase) == true ||
        value?.Contains("ingreso", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsCancelled(string value) =>
        value?.Contains("cancel", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The value is not trimmed here, so callers pass it through Normalize first.
    /// </summary>
    private static bool IsUuid(string value) => !string.IsNullOrWhiteSpace(value) &&
                                                value != "-" &&
                                                value != "—";

    /// <summary>
    /// Null becomes an empty string so the comparisons never throw.
    /// </summary>
    private static string Normalize(string value) => value?.Trim() ?? "";
}
