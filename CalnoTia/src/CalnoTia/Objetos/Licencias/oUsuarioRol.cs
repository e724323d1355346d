/*
 * Links a user to a role for one MAC instance through three IDs, all 0 until set.
 */
namespace CalnoTia.Objetos.Licencias;

public class oUsuarioRol
{
    public int ID { get; set; }
    public int UsuarioID { get; set; }
    public int RolID { get; set; }
    public int UsuarioInstanciaMACID { get; set; }
    
    public oUsuarioRol()
    {
        ID = 0;
        UsuarioID = 0;
        RolID = 0;
        UsuarioInstanciaMACID = 0;
    }
}
