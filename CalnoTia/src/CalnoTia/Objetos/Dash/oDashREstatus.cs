/*
 * Holds Vigentes and Cancelados counts for one combination of type, EfectoComprobante and period;
 * both counts start at zero.
 */
namespace CalnoTia.Objetos.Dash;

public class oDashREstatus
{
    public string Tipo { get; set; } = string.Empty;
    public string EfectoComprobante { get; set; } = string.Empty;
    public int Periodo { get; set; }
    public int Vigentes { get; set; }
    public int Cancelados { get; set; }
}
