/*
 * Wraps a list of period rows, created empty in the constructor so callers can add immediately.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.Dash;

public class lstVisorDashP
{
    public List<oDashP> lstPeriodicidad { get; set; }
    
    public lstVisorDashP()
    {
        lstPeriodicidad = new List<oDashP>();
    }
}
