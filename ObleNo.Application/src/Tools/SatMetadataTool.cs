/*
 * Holds SAT metadata read from a file: one mutable row per invoice record, a document that ties
 * those rows to their source file, a direction string and a count of skipped rows, and the request
 * shape that carries rows for upload. The document's aggregate values are recomputed from Rows
 * each time they are read.
 */
using ObleNo.Contracts;

namespace ObleNo.Application.Tools;

public sealed class SatMetadataRow
{
    public int ID { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public int Dia { get; set; }
    public int EjercicioCertSat { get; set; }
    public int PeriodoCertSat { get; set; }
    public int DiaCertSat { get; set; }
    public decimal Monto { get; set; }
    public int Estatus { get; set; }
    public int EjercicioCanc { get; set; }
    public int PeriodoCanc { get; set; }
    public int DiaCan { get; set; }
    public string UUID { get; set; } = "";
    public string RfcEmisor { get; set; } = "";
    public string NombreEmisor { get; set; } = "";
    public string RfcReceptor { get; set; } = "";
    public string NombreReceptor { get; set; } = "";
    public string RfcPac { get; set; } = "";
    /// <summary>
    /// The three date fields start at 1 January 1900, so a row whose date was never set reads as
    /// that value rather than DateTime.MinValue.
    /// </summary>
    public DateTime FechaEmision { get; set; } = new(1900, 1, 1);
    public DateTime FechaCertificacionSat { get; set; } = new(1900, 1, 1);
    public string EfectoComprobante { get; set; } = "";
    public DateTime FechaCancelacion { get; set; } = new(1900, 1, 1);
}

public sealed record SatMetadataDocument(LocalFile File,string Direction,IReadOnlyList<SatMetadataRow> Rows,int SkippedRows)
{
    /// <summary>
    /// Sums Monto over all rows on every access; an empty Rows list gives 0.
    /// </summary>
    public decimal Total=>Rows.Sum(x=>x.Monto);
    /// <summary>
    /// Enumerable.Min and Max throw InvalidOperationException on an empty sequence of DateTime, so
    /// FirstDate and LastDate need at least one row.
    /// </summary>
    public DateTime FirstDate=>Rows.Min(x=>x.FechaEmision);
    public DateTime LastDate=>Rows.Max(x=>x.FechaEmision);
}

public sealed record SatMetadataUploadRequest(string Mac,string RfcContribuyente,string Tipo,List<SatMetadataRow> lstC);
