/*
 * Holds a weekly schedule for generating SAT web-service requests for one taxpayer and MAC, plus a
 * follow-up interval and the request parameters. The last and next generation and follow-up times
 * are nullable and stay null until filled. A schedule that has never run is marked by null rather
 * than by a sentinel date.
 */
using System;

namespace CalnoTia.Objetos.Licencias;

public class oUsuarioContribuyenteDescargaWsSAT
{
    public int ID { get; set; }
    public int UsuarioContribuyenteID { get; set; }
    public string MAC { get; set; }
    public string RFCContribuyente { get; set; }
    public bool Activo { get; set; }
    
    // -------------------------------------------------
    // Programación de generación de solicitudes
    // -------------------------------------------------
    public bool Lunes { get; set; }
    public bool Martes { get; set; }
    public bool Miercoles { get; set; }
    public bool Jueves { get; set; }
    public bool Viernes { get; set; }
    public bool Sabado { get; set; }
    public bool Domingo { get; set; }
    public TimeSpan HoraGeneracion { get; set; }
    public int IntervaloSeguimientoMinutos { get; set; }
    
    // -------------------------------------------------
    // Parámetros del proceso WS SAT
    // -------------------------------------------------
    public bool GenerarEmitidos { get; set; }
    public bool GenerarRecibidos { get; set; }
    public string ModoRango { get; set; }
    public DateTime FechaDesde { get; set; }
    public DateTime FechaHasta { get; set; }
    public string TipoComprobante { get; set; }
    public string EstadoComprobante { get; set; }
    public string TipoConsulta { get; set; }
    public DateTime? UltimaGeneracion { get; set; }
    public DateTime? ProximaGeneracion { get; set; }
    public DateTime? UltimoSeguimiento { get; set; }
    public DateTime? ProximoSeguimiento { get; set; }
    
    /// <summary>
    /// The constructor leaves ID and UsuarioContribuyenteID at 0 and all four run times null. It
    /// turns Monday to Friday on and the weekend off, sets follow-up to every 15 minutes and
    /// enables both directions. It also sets CFDI queries with every type and status.
    /// </summary>
    public oUsuarioContribuyenteDescargaWsSAT()
    {
        MAC = string.Empty;
        RFCContribuyente = string.Empty;
        Activo = false;
        
        Lunes = Martes = Miercoles = Jueves = Viernes = true;
        Sabado = Domingo = false;
        // HoraGeneracion is a time of day, 2 hours after midnight. ModoRango "DiaActual" comes
        // with a range of today to today, read from the local clock at construction.
        HoraGeneracion = new TimeSpan(2, 0, 0);
        IntervaloSeguimientoMinutos = 15;
        GenerarEmitidos = true;
        GenerarRecibidos = true;
        ModoRango = "DiaActual";
        FechaDesde = DateTime.Today;
        FechaHasta = DateTime.Today;
        TipoComprobante = "Todos";
        EstadoComprobante = "Todos";
        TipoConsulta = "CFDI";
    }
}
