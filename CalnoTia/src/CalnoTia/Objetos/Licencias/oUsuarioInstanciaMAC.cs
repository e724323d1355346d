/*
 * Holds one registered MAC instance for a user. It carries name, MAC, password and token strings,
 * a start and an end date, a status, an instance count, an e-mail, a user ID and a system version.
 */
using System;

namespace CalnoTia.Objetos.Licencias;

public class oUsuarioInstanciaMAC
{
    public int ID { get; set; }
    public string UsuarioInstancia { get; set; } = string.Empty;
    public string UsuarioNombre { get; set; } = string.Empty;
    public string MAC { get; set; } = string.Empty;
    public string Contraseña { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; } = DateTime.Now;
    public DateTime FechaTermino { get; set; } = DateTime.Now;
    public int EstatusID { get; set; }
    public int NInstancias { get; set; }
    public string Correo { get; set; } = string.Empty;
    public int UsuarioID { get; set; }
    public decimal NSystemVersion { get; set; }

    /// <summary>
    /// Repeats the initializer values and adds EstatusID 1. FechaInicio and FechaTermino each read
    /// DateTime.Now separately, so right after construction they are equal or the end is a few
    /// ticks later.
    /// </summary>
    public oUsuarioInstanciaMAC()
    {
        ID = 0;
        UsuarioInstancia = string.Empty;
        UsuarioNombre = string.Empty;
        MAC = string.Empty;
        Contraseña = string.Empty;
        Token = string.Empty;
        FechaInicio = DateTime.Now;
        FechaTermino = DateTime.Now;
        EstatusID = 1;
        NInstancias = 0;
        Correo = string.Empty;
        UsuarioID = 0;
        NSystemVersion = 0.0m;
    }
}
