/*
 * Links a user to a permission for one MAC instance. Unlike in oPermisos and oRol, its EsActivo
 * flag starts at 1, not 0.
 */
namespace CalnoTia.Objetos.Licencias;

public class oUsuarioRolPermiso
{
    public int ID { get; set; }
    public int UsuarioID { get; set; }
    public int EsActivo { get; set; }
    public int PermisosID { get; set; }
    public int UsuarioInstanciaMACID { get; set; }
    
    public oUsuarioRolPermiso()
    {
        ID = 0;
        UsuarioID = 0;
        EsActivo = 1;
        PermisosID = 0;
        UsuarioInstanciaMACID = 0;
    }
}
