using System;

namespace CalnoTia.VisorCFDI;

/// <summary>
/// One payroll receipt of the history: the invoice header, then the payroll fields, named as in
/// the payroll rows of the SAT viewer.
/// </summary>
public class HistorialRfcNomina
{
    public string Origen { get; set; } = string.Empty;
    public string UUID { get; set; } = string.Empty;
    public string Serie { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;
    /// <summary>
    /// FechaCFDI is kept as text; the year, month and day of the same date are also held as ints.
    /// </summary>
    public string FechaCFDI { get; set; } = string.Empty;
    public int EjercicioCFDI { get; set; }
    public int PeriodoCFDI { get; set; }
    public int DiaCFDI { get; set; }
    public string FormaDePago { get; set; } = string.Empty;
    public string MetodoDePago { get; set; } = string.Empty;
    public string EmisorRFC { get; set; } = string.Empty;
    public string EmisorNombre { get; set; } = string.Empty;
    public string ReceptorRFC { get; set; } = string.Empty;
    public string ReceptorNombre { get; set; } = string.Empty;
    public string EstadoComprobante { get; set; } = string.Empty;
    public string Moneda { get; set; } = string.Empty;
    /// <summary>
    /// Subtotal is spelled with a lower-case t, as in the payroll rows.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// DateTime.MinValue means no payment date is present.
    /// </summary>
    public DateTime NominaFechaPago { get; set; } = DateTime.MinValue;
    public int NominaNumDiasPagados { get; set; }
    public string NominaEmisorRegistroPatronal { get; set; } = string.Empty;
    public string NominaReceptorCURP { get; set; } = string.Empty;
    public string NominaReceptorNumEmpleado { get; set; } = string.Empty;
    public string NominaReceptorPeriodicidadPago { get; set; } = string.Empty;
    public string NominaReceptorPuesto { get; set; } = string.Empty;
    public string NominaReceptorDepartamento { get; set; } = string.Empty;
    public decimal NominaReceptorSalarioBaseCotApor { get; set; }
    public decimal NominaReceptorSalarioDiarioIntegrado { get; set; }
}
