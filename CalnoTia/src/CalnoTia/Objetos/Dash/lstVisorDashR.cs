/*
 * Gathers the five row lists a dashboard result carries: status counts, EFOS entries,
 * income/expense totals, tax distribution and fiscal-risk counts. Each list is created empty, so a
 * section with no rows stays an empty list rather than null.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.Dash;

public class lstVisorDashR
{
    public List<oDashREstatus> estatus { get; set; } = new List<oDashREstatus>();
    public List<oDashREFOS> efos { get; set; } = new List<oDashREFOS>();
    public List<oDashRIngresosGastos> ingresosGastos { get; set; } = new List<oDashRIngresosGastos>();
    public List<oDashRDistribucionFiscal> impuestos { get; set; } = new List<oDashRDistribucionFiscal>();
    public List<oDashRRiesgosFiscales> riesgosFiscales { get; set; } = new List<oDashRRiesgosFiscales>();
}
