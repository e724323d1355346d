/*
 * Holds a year, a period number and a taxpayer RFC string that defaults to empty.
 */
namespace CalnoTia.Objetos.Dash;

public class oDashP
{
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public string RfcContribuyente { get; set; } = string.Empty;
}
