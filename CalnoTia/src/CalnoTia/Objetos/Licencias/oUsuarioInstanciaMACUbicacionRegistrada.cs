/*
 * Holds a geolocated address recorded for a MAC instance and a user: decimal latitude and
 * longitude, accuracy in meters, address parts and a registration time.
 */
using System;

namespace CalnoTia.Objetos.Licencias;

public class oUsuarioInstanciaMACUbicacionRegistrada
{
    public int Id { get; set; }
    public decimal Latitud { get; set; }
    public decimal Longitud { get; set; }
    public DateTime FechaRegistro { get; set; }
    public string DireccionCompleta { get; set; }
    public string Pais { get; set; }
    public string Estado { get; set; }
    public string Ciudad { get; set; }
    public string Colonia { get; set; }
    public string Calle { get; set; }
    public string CodigoPostal { get; set; }
    public decimal PrecisionMetros { get; set; }
    public int UsuarioInstanciasMACID { get; set; }
    public int UsuarioID { get; set; }
    
    /// <summary>
    /// A fresh record sits at latitude 0, longitude 0 and precision 0, so a zero pair cannot be
    /// told apart from an unset location. FechaRegistro is the local time of construction.
    /// </summary>
    public oUsuarioInstanciaMACUbicacionRegistrada()
    {
        Id = 0;
        Latitud = 0.0m;
        Longitud = 0.0m;
        FechaRegistro = DateTime.Now;
        DireccionCompleta = string.Empty;
        Pais = string.Empty;
        Estado = string.Empty;
        Ciudad = string.Empty;
        Colonia = string.Empty;
        Calle = string.Empty;
        CodigoPostal = string.Empty;
        PrecisionMetros = 0.0m;
        UsuarioInstanciasMACID = 0;
        UsuarioID = 0;
    }
}
