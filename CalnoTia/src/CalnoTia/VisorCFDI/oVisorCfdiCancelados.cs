/*
 * Flat data row for a CFDI entry, holding identifiers, amounts, emitter and receiver details, and
 * status text. Every string property starts as an empty string, and numbers start at zero.
 */
using ObleNo.Contracts;

namespace CalnoTia.VisorCFDI;

public class oVisorCfdiCancelados
{
    public int Id { get; set; }
    public string UUID { get; set; } = string.Empty;
    /// <summary>
    /// The date is split into three separate integers, Ejercicio, Periodo and Dia, and each stays
    /// zero until assigned.
    /// </summary>
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public int Dia { get; set; }
    public decimal Monto { get; set; }

    public string RfcEmisor { get; set; } = string.Empty;
    public string NombreEmisor { get; set; } = string.Empty;

    public string RfcReceptor { get; set; } = string.Empty;
    public string NombreReceptor { get; set; } = string.Empty;

    public string RfcPac { get; set; } = string.Empty;
    /// <summary>
    /// Dates are held as plain strings, so assigning one does no parsing or format check.
    /// </summary>
    public string FechaEmision { get; set; } = string.Empty;
    public string FechaCertificacionSat { get; set; } = string.Empty;
    public string EfectoComprobante { get; set; } = string.Empty;
    public string Estatus { get; set; } = string.Empty;
    public string FechaCancelacion { get; set; } = string.Empty;
    public string RfcContribuyente { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    /// <summary>
    /// Two cancellation statuses are kept separately, and both are free text.
    /// </summary>
    public string EstatusCancelacion { get; set; } = string.Empty;
    public string EstatusProcesoCancelacion { get; set; } = string.Empty;
    /// <summary>
    /// Descargas is text, not a number, and defaults to empty.
    /// </summary>
    public string Descargas { get; set; } = string.Empty;

}
