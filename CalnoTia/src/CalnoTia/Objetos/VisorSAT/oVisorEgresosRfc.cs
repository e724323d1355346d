/*
 * Carries an EjercicioPago, an Rfc with its Nombre, and Filtro and Tipo texts, each string
 * starting empty.
 */
namespace CalnoTia.Objetos.VisorSAT
{
    public class oVisorEgresosRfc
    {
        public int EjercicioPago { get; set; }
        public string Rfc { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Filtro { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
    }
}
