/*
 * Holds a system entry with an ID, a name and a decimal version; the constructor sets them to zero
 * or empty.
 */
namespace CalnoTia.Objetos.Licencias;

public class oNSystem
{
    public int ID { get; set; }
    public string NSystem { get; set; }
    public decimal Version { get; set; }

    public oNSystem()
    {
        ID = 0;
        NSystem = string.Empty;
        Version = 0.0M;
    }
}
