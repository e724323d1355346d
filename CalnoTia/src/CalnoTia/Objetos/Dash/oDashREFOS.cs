/*
 * Holds one EFOS summary row: a type, a situation string, a count and a decimal amount.
 */
namespace CalnoTia.Objetos.Dash;

public class oDashREFOS
{
    public string Tipo { get; set; } = string.Empty;
    public string Situacion { get; set; } = string.Empty;
    public int nEFOS { get; set; }
    public decimal Monto { get; set; }
}
