/*
 * Holds subtotal, discount and net subtotal for one type and period, plus a SinRiesgoF copy of
 * each. The net values are stored, not computed from the other two.
 */
namespace CalnoTia.Objetos.Dash;

public class oDashRIngresosGastos
{
    public string Tipo { get; set; } = string.Empty;
    public int Periodo { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal SubTotalNeto { get; set; }
    public decimal SubTotalSinRiesgoF { get; set; }
    public decimal DescuentoSinRiesgoF { get; set; }
    public decimal SubTotalNetoSinRiesgoF { get; set; }
}
