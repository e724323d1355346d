/*
 * Groups an olstVisorSATEgresosRAgrupado list and an olstVisorSATEgresosRDetalle list in one
 * object; the constructor creates both empty, so Add works at once without null checks.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class lstVisorSATEgresosR
    {
        public List<olstVisorSATEgresosRAgrupado> olstVisorSATEgresosRAgrupado { get; set; }
        public List<olstVisorSATEgresosRDetalle> olstVisorSATEgresosRDetalle { get; set; }

        public lstVisorSATEgresosR()
        {
            this.olstVisorSATEgresosRAgrupado = new List<olstVisorSATEgresosRAgrupado>();
            this.olstVisorSATEgresosRDetalle = new List<olstVisorSATEgresosRDetalle>();
        }
    }
}
