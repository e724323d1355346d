/*
 * Describes a role; the constructor leaves it with ID 0, empty texts and EsActivo 0.
 */
namespace CalnoTia.Objetos.Licencias;

public class oRol
{
    public int ID { get; set; }
    public string Nombre { get; set; }
    public string Descripcion { get; set; }
    public int EsActivo { get; set; }
    
    public oRol()
    {
        ID = 0;
        Nombre = string.Empty;
        Descripcion = string.Empty;
        EsActivo = 0;
    }
}
