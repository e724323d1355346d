/*
 * Carries the filter values EjercicioCFDI, PeriodoCFDI, TipoDeComprobante and Tipo, with each text
 * value starting empty.
 */
namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    public class oVisorCFDINoConformesGuiaSATP
    {
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public string TipoDeComprobante { get; set; } = "";
        public string Tipo { get; set; } = "";
    }
}
