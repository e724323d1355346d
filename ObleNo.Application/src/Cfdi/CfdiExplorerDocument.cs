/*
 * Holds one grid row for a CFDI, payroll or relation entry as an immutable record, optionally
 * carrying its source comprobante or nomina, and maps that row onto the visor's row type.
 */
using CalnoTia.VisorCFDI;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Modelo unificado para mostrar CFDI, nominas y relaciones en una sola grilla.
/// </summary>
public sealed record CfdiExplorerDocument(
    string Key,
    CfdiExplorerDocumentKind Kind,
    string Uuid,
    string Direction,
    string Effect,
    string Date,
    int Year,
    int Month,
    int Day,
    string Series,
    string Folio,
    string IssuerRfc,
    string IssuerName,
    string ReceiverRfc,
    string ReceiverName,
    string Status,
    string Currency,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    string Risk,
    HistorialRfcComprobante? Comprobante = null,
    HistorialRfcNomina? Nomina = null,
    string Concepts = "")
{
    /// <summary>
    /// Copies the row's fields straight across, with Direction becoming Tipo and Total becoming
    /// Monto, while the caller supplies the taxpayer RFC and Descargas is always set to
    /// "Disponible".
    /// </summary>
    public oVisorCfdiCancelados ToDocumentRow(string taxpayerRfc) => new()
    {
        UUID = Uuid,
        RfcEmisor = IssuerRfc,
        NombreEmisor = IssuerName,
        RfcReceptor = ReceiverRfc,
        NombreReceptor = ReceiverName,
        FechaEmision = Date,
        Ejercicio = Year,
        Periodo = Month,
        Dia = Day,
        Monto = Total,
        EfectoComprobante = Effect,
        Estatus = Status,
        RfcContribuyente = taxpayerRfc,
        Tipo = Direction,
        Descargas = "Disponible",
    };
}
