/*
 * Parameter payload holding a list of years, each wrapped in a CfdiYear object and starting empty.
 */
namespace ObleNo.Contracts;
public sealed class CfdiStatusParameters
{
    public List<CfdiYear> lstEjercicioCFDI { get; set; } = [];
}

public sealed class CfdiYear
{
    public int Ejercicio { get; set; }
}
