/*
 * Aggregates the records tied to one instance: system entries, a user record, a MAC-instance
 * record, a user-role link, role-permission links, roles, permissions, taxpayer links,
 * taxpayer-permission links and a registered location. Single records are held as objects and
 * repeated records as lists.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.Licencias;

public class oInstancia
{
    public List<oNSystem> NSystem { get; set; }
    public oUs Us { get; set; }
    public oUsuarioInstanciaMAC UsuarioInstanciaMAC { get; set; }
    public oUsuarioRol UsuarioRol { get; set; }
    public List<oUsuarioRolPermiso> UsuarioRolPermiso { get; set; }
    public List<oRol> Rol { get; set; }
    public List<oPermisos> Permisos { get; set; }
    public List<oUsuarioContribuyente> lstUsuarioContribuyente { get; set; }
    public List<oUsuarioRolesPermisoContribuyentes> lstUsuarioRolesPermisoContribuyentes { get; set; }
    public oUsuarioInstanciaMACUbicacionRegistrada UsuarioInstanciaMACUbicacionRegistrada { get; set; }

    /// <summary>
    /// Every member gets a fresh empty list or a default-constructed object, so none of this
    /// class's own members is null after construction. Inside oUs, though, some strings still start
    /// null.
    /// </summary>
    public oInstancia()
    {
        NSystem = new List<oNSystem>();
        Us = new oUs();
        UsuarioInstanciaMAC = new oUsuarioInstanciaMAC();
        UsuarioRol = new oUsuarioRol();
        UsuarioRolPermiso = new List<oUsuarioRolPermiso>();
        Rol = new List<oRol>();
        Permisos = new List<oPermisos>();
        lstUsuarioContribuyente = new List<oUsuarioContribuyente>();
        lstUsuarioRolesPermisoContribuyentes = new List<oUsuarioRolesPermisoContribuyentes>();
        UsuarioInstanciaMACUbicacionRegistrada = new oUsuarioInstanciaMACUbicacionRegistrada();
    }
}
