/*
 * Holds a user's license and contact data, with no constructor logic. Most strings start empty
 * through initializers. Telefono, CodigoPostal and ServerTipo have no initializer and start null,
 * so code reading them must check for null. Numbers start at zero.
 */
namespace CalnoTia.Objetos.Licencias;

public class oUs
{
    public int ID { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public string RFC { get; set; } = string.Empty;
    public string TipoLicencia { get; set; } = string.Empty;
    public int LimiteRFCs { get; set; }
    public int Nlicencias { get; set; }
    public string Correo { get; set; } = string.Empty;
    public string Correo2 { get; set; } = string.Empty;
    public string Telefono { get; set; }
    public string CodigoPostal { get; set; }
    public string NombreRazonSocial { get; set; } = string.Empty;
    public string NSystem { get; set; } = string.Empty;
    public decimal NSystemVersion { get; set; }
    public string ServerTipo { get; set; }
}
