/*
 * Pairs dashboard income/expense rows with tax distribution rows; both lists start empty, not
 * null.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.Dash
{
    public class lstDashIngresosImpuestos
    {
        public List<oDashRIngresosGastos> ingresosGastos { get; set; } = new List<oDashRIngresosGastos>();
        public List<oDashRDistribucionFiscal> impuestos { get; set; } = new List<oDashRDistribucionFiscal>();
    }
}
