/*
 * Bundles six lists in one object: oEjercicioSAT, oSATMetodoPago, oSATFormaPago, oSATusoCFDI,
 * oSATRegimenFiscal and oVisorEgresosRfc entries.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class olstVisorSATEgresos
    {
        /// <summary>
        /// Creates each list empty, so a new instance can be filled with Add or returned as is
        /// without null checks; assigning null through a setter still puts null back.
        /// </summary>
        public olstVisorSATEgresos()
        {
            lstEjercicioCFDI = new List<oEjercicioSAT>();
            lstSATMetodoPago = new List<oSATMetodoPago>();
            lstSATFormaPago = new List<oSATFormaPago>();
            lstSATusoCFDI = new List<oSATusoCFDI>();
            lstSATRegimenFiscal = new List<oSATRegimenFiscal >();
            lstVisorEgresosRfc = new List<oVisorEgresosRfc>();
        }

        public List<oEjercicioSAT> lstEjercicioCFDI { get; set; }
        public List<oSATMetodoPago> lstSATMetodoPago { get; set; }
        public List<oSATFormaPago> lstSATFormaPago { get; set; }
        public List<oSATusoCFDI> lstSATusoCFDI { get; set; }
        public List<oSATRegimenFiscal> lstSATRegimenFiscal { get; set; }
        public List<oVisorEgresosRfc> lstVisorEgresosRfc { get; set; }
    }
}
