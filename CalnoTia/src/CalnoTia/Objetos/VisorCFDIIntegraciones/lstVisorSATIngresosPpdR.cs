using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    /// <summary>
    /// Result of a deferred-payment income query: per-invoice rows, totals by invoice type, totals
    /// by invoice type and payment period, and balances. Every list starts empty, never null.
    /// </summary>
    public class lstVisorSATIngresosPpdR
    {
        public List<olstVisorSATInresosPPDR> olstVisorSATInresosPPDR { get; set; }
        public List<olstVisorSATInresosPPDTipoR> olstVisorSATInresosPPDTipoR { get; set; }
        public List<olstVisorSATInresosPPDTipoPeriodoR> olstVisorSATInresosPPDTipoPeriodoR { get; set; }
        public List<olstVisorSATInresosPPDSaldosR> olstVisorSATInresosPPDSaldosR { get; set; }

        public lstVisorSATIngresosPpdR()
        {
            olstVisorSATInresosPPDR = new List<olstVisorSATInresosPPDR>();
            olstVisorSATInresosPPDTipoR = new List<olstVisorSATInresosPPDTipoR>();
            olstVisorSATInresosPPDTipoPeriodoR = new List<olstVisorSATInresosPPDTipoPeriodoR>();
            olstVisorSATInresosPPDSaldosR = new List<olstVisorSATInresosPPDSaldosR>();
        }
    }
}
