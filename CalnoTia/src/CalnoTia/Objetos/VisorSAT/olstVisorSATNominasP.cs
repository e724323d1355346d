using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    /// <summary>
    /// Filter catalog for the payroll view: the payment years on record, each tagged with the query
    /// (Emitidos or Recibidos) it belongs to. The list starts empty, never null.
    /// </summary>
    public class olstVisorSATNominasP
    {
        public List<oNominaEjercicioPago> lstNominaEjercicioPago { get; set; }

        public olstVisorSATNominasP()
        {
            lstNominaEjercicioPago = new List<oNominaEjercicioPago>();
        }
    }

    /// <summary>
    /// A payroll payment year; Tipo separates entries that share the same year.
    /// </summary>
    public class oNominaEjercicioPago
    {
        public int NominaEjercicioPago { get; set; }
        public string Tipo { get; set; } = string.Empty;
    }
}
