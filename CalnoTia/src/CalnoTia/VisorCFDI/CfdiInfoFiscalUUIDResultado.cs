/*
 * Result holder pairing comprobante and nómina history lists, both initialized empty rather than
 * null.
 */
using ObleNo.Contracts;

namespace CalnoTia.VisorCFDI;

public class CfdiInfoFiscalUUIDResultado
{
    public List<HistorialRfcComprobante> Comprobantes { get; set; } = new();
    public List<HistorialRfcNomina> Nominas { get; set; } = new();
}
