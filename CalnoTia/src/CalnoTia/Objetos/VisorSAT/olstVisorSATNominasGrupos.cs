/*
 * Holds one grouped payroll amount: a payment year and period, category, group, subgroup, type,
 * key and concept labels, and Importe. Strings start empty and Importe at zero, so unset fields
 * are not null.
 */
namespace CalnoTia.Objetos.VisorSAT
{
    public class olstVisorSATNominasGrupos
    {
        public int NominaEjercicioPago { get; set; }
        public int NominaPeriodoPago { get; set; }

        public string Categoria { get; set; }= "";
        public string Grupo { get; set; }= "";
        public string SubGrupo { get; set; }= "";
        public string TipoPercepcion { get; set; }= "";
        public string ClaveSatTipo { get; set; }= "";
        public string NominaConcepto { get; set; }= "";
        public decimal Importe { get; set; } = 0.0M;
        public olstVisorSATNominasGrupos()
        { }
    }
}
