/*
 * Holds three lists of payroll rows, a column set, an analytic detail set and a grouped set, each
 * created empty by the constructor so a caller can add rows without a null check.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class lstVisorSATNominasR
    {
        public List<olstVisorSATNominas> olstVisorSATNominasColumnas { get; set; }
        public List<olstVisorSATNominasD> olstVisorSATNominasAnalitica { get; set; }
        public List<olstVisorSATNominasGrupos> olstVisorSATNominasGrupos { get; set; }

        public lstVisorSATNominasR()
        {
            olstVisorSATNominasColumnas = new List<olstVisorSATNominas>();
            olstVisorSATNominasAnalitica = new List<olstVisorSATNominasD>();
            olstVisorSATNominasGrupos = new List<olstVisorSATNominasGrupos>();
        }
    }
}
