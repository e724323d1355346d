/*
 * Holds two lists, grouped rows and detail rows. The constructor creates both empty, so callers
 * can add rows without checking for null.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class lstVisorSATIngresosR
    {
        public List<olstVisorSATInresosRAgrupado> olstVisorSATIngresosRAgrupado { get; set; }
        public List<olstVisorSATIngresosRDetalle> olstVisorSATIngresosRDetalle { get; set; }

        public lstVisorSATIngresosR()
        {
            olstVisorSATIngresosRAgrupado = new List<olstVisorSATInresosRAgrupado>();
            olstVisorSATIngresosRDetalle = new List<olstVisorSATIngresosRDetalle>();
        }
    }
}
