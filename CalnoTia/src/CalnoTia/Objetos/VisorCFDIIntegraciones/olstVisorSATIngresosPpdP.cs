using System.Collections.Generic;
using CalnoTia.Objetos.VisorSAT;

namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    /// <summary>
    /// Filter catalogs for the deferred-payment income view, also sent back as the chosen filter.
    /// The constructor creates every list, so a new instance has empty lists and never null ones.
    /// </summary>
    public class olstVisorSATIngresosPpdP
    {
        public List<oEjercicioSAT> lstEjercicioCFDI { get; set; }
        public List<oSATusoCFDI> lstSATusoCFDI { get; set; }
        public List<oSATRegimenFiscal> lstSATRegimenFiscal { get; set; }
        public List<oVisorIngresosRfc> lstVisorIngresosRfc { get; set; }

        public olstVisorSATIngresosPpdP()
        {
            lstEjercicioCFDI = new List<oEjercicioSAT>();
            lstSATusoCFDI = new List<oSATusoCFDI>();
            lstSATRegimenFiscal = new List<oSATRegimenFiscal>();
            lstVisorIngresosRfc = new List<oVisorIngresosRfc>();
        }
    }
}
