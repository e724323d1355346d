/*
 * Bundles five lists for the payments view: fiscal years, payment forms, CFDI uses, tax regimes
 * and RFC entries. The constructor creates each list empty, so a bundle with no entries holds
 * empty lists, not nulls.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class olstVisorSATPagos
    {
        public List<oEjercicioSAT> lstEjercicioCFDI { get; set; }
        public List<oSATFormaPago> lstSATFormaPago { get; set; }
        public List<oSATusoCFDI> lstSATusoCFDI { get; set; }
        public List<oSATRegimenFiscal> lstSATRegimenFiscal { get; set; }
        public List<oVisorPagosRfc> lstVisorPagosRfc { get; set; }

        public olstVisorSATPagos()
        {
            lstEjercicioCFDI = new List<oEjercicioSAT>();
            lstSATFormaPago = new List<oSATFormaPago>();
            lstSATusoCFDI = new List<oSATusoCFDI>();
            lstSATRegimenFiscal = new List<oSATRegimenFiscal>();
            lstVisorPagosRfc = new List<oVisorPagosRfc>();
        }
    }

    /// <summary>
    /// Each RFC entry carries its own EjercicioPago. Nothing here stops the same Rfc repeating
    /// within a year or across years.
    /// </summary>
    public class oVisorPagosRfc
    {
        public int EjercicioPago { get; set; }
        public string Rfc { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Filtro { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public oVisorPagosRfc() { }
    }
}
