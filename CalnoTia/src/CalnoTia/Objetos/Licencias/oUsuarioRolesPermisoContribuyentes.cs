/*
 * Links a user to a taxpayer record for one MAC instance. Every ID starts at 0 while EsActivo
 * starts at 1, as in oUsuarioRolPermiso.
 */
namespace CalnoTia.Objetos.Licencias;

public class oUsuarioRolesPermisoContribuyentes
{
    public int ID { get; set; }
    public int UsuarioID { get; set; }
    public int EsActivo { get; set; }
    public int UsuarioContribuyentesID { get; set; }
    public int UsuarioInstanciaMACID { get; set; }
    
    public oUsuarioRolesPermisoContribuyentes()
    {
        ID = 0;
        UsuarioID = 0;
        EsActivo = 1;
        UsuarioContribuyentesID = 0;
        UsuarioInstanciaMACID = 0;
    }
}
