/*
 * Describes a permission tied to a module ID. EsActivo is an integer flag, and the constructor
 * sets it to 0 along with the other defaults.
 */
namespace CalnoTia.Objetos.Licencias;

public class oPermisos
{
    public int ID { get; set; }
    public string Nombre { get; set; }
    public string Descripcion { get; set; }
    public int EsActivo { get; set; }
    public int ModuloID { get; set; }
    
    public oPermisos()
    {
        ID = 0;
        Nombre = string.Empty;
        Descripcion = string.Empty;
        EsActivo = 0;
        ModuloID = 0;
    }
}
