/*
 * Carries the search parameters, the raw query lists and the unified document rows, and derives
 * summary counts and totals from them on every property read.
 */
using CalnoTia.VisorCFDI;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Resultado de la búsqueda del explorador CFDI y su resumen de negocio para la capa de presentacion.
/// </summary>
public sealed class CfdiExplorerResult
{
    public string Query { get; init; } = "";
    public CfdiExplorerSearchMode Mode { get; init; }
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public IReadOnlyList<HistorialRfcComprobante> Comprobantes { get; init; } = [];
    public IReadOnlyList<HistorialRfcRelacion> Relaciones { get; init; } = [];
    public IReadOnlyList<HistorialRfcSaldoFactura> Saldos { get; init; } = [];
    public IReadOnlyList<HistorialRfcNomina> Nominas { get; init; } = [];
    public IReadOnlyList<CfdiExplorerDocument> Documents { get; init; } = [];
    /// <summary>
    /// Counts UUIDs case-insensitively, so "ABC" and "abc" count as 1, and an empty list gives 0.
    /// </summary>
    public int UniqueCfdi => Documents.Select(x => x.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Exact, case-sensitive match, so rows with any other direction text fall into neither Issued
    /// nor Received.
    /// </summary>
    public int Issued => Documents.Count(x => x.Direction == "Emitidos");
    public int Received => Documents.Count(x => x.Direction == "Recibidos");
    public decimal Amount => Documents.Sum(x => x.Total);
    /// <summary>
    /// Sums the Saldos list rather than Documents.
    /// </summary>
    public decimal Outstanding => Saldos.Sum(x => x.Saldo);
    /// <summary>
    /// Counts distinct UUIDs whose Risk is not blank, so two flagged rows sharing a UUID count
    /// once.
    /// </summary>
    public int Risks => Documents.Where(x => !string.IsNullOrWhiteSpace(x.Risk)).Select(x => x.Uuid)
        .Distinct(StringComparer.OrdinalIgnoreCase).Count();
}
