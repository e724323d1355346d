/*
 * Holds the settings for a recurring SAT download for one taxpayer and MAC. These cover an active
 * flag, a minute interval, which directions and statuses to query, separate date ranges for
 * current and cancelled vouchers, type and complement filters, and the last and next run times.
 */
using System;

namespace CalnoTia.Objetos.Licencias;

public class oUsuarioContribuyenteDescargaSAT
{
    public int ID { get; set; }
    public int UsuarioContribuyenteID { get; set; }
    public string MAC { get; set; }
    public string RFCContribuyente { get; set; }
    public bool Activo { get; set; }
    public int IntervaloMinutos { get; set; }
    public bool ConsultarEmitidos { get; set; }
    public bool ConsultarRecibidos { get; set; }
    public bool ConsultarVigentes { get; set; }
    public DateTime FechaDesdeVigentes { get; set; }
    public DateTime FechaHastaVigentes { get; set; }
    public bool ConsultarCancelados { get; set; }
    public DateTime FechaDesdeCancelados { get; set; }
    public DateTime FechaHastaCancelados { get; set; }
    public bool IncluirFacturas { get; set; }
    public bool IncluirRetenciones { get; set; }
    public string TipoComprobante { get; set; }
    public string Complemento { get; set; }
    public DateTime? UltimaEjecucion { get; set; }
    public DateTime? ProximaEjecucion { get; set; }
    
    /// <summary>
    /// A new setting is inactive, runs every 5 minutes and queries everything except retentions.
    /// DateTime.Today is read in local time at construction. An object built on any day gets a
    /// current range of that day alone and a cancelled range from January 1 of that year to that
    /// day. Both run times stay null until set.
    /// </summary>
    public oUsuarioContribuyenteDescargaSAT()
    {
        ID = 0;
        UsuarioContribuyenteID = 0;
        MAC = string.Empty;
        RFCContribuyente = string.Empty;
        Activo = false;
        IntervaloMinutos = 5;
        ConsultarEmitidos = true;
        ConsultarRecibidos = true;
        ConsultarVigentes = true;
        FechaDesdeVigentes = DateTime.Today;
        FechaHastaVigentes = DateTime.Today;
        ConsultarCancelados = true;
        FechaDesdeCancelados = new DateTime(DateTime.Today.Year, 1, 1);
        FechaHastaCancelados = DateTime.Today;
        IncluirFacturas = true;
        IncluirRetenciones = false;
        TipoComprobante = "Todos";
        Complemento = "Todos";
        UltimaEjecucion = null;
        ProximaEjecucion = null;
    }
}
