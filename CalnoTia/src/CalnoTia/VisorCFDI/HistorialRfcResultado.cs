/*
 * Result of an RFC history lookup, gathering comprobantes, relaciones, saldos and nóminas in four
 * lists, each initialized empty rather than null.
 */
using ObleNo.Contracts;

namespace CalnoTia.VisorCFDI;

public class HistorialRfcResultado
{
    public List<HistorialRfcComprobante> Comprobantes { get; set; } = new();
    public List<HistorialRfcRelacion> Relaciones { get; set; } = new();    
    public List<HistorialRfcSaldoFactura> Saldos { get; set; } = new();
    public List<HistorialRfcNomina> Nominas { get; set; } = new();
}
