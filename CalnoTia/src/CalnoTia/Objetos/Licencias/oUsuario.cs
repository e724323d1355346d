/*
 * Holds a user's license, contact and connection data. A fresh instance describes a "Demo" license
 * with LimiteRFCs 3 and Nlicencias 1, and it has a preset Correo2 and NSystem string.
 */
namespace CalnoTia.Objetos.Licencias;

public class oUsuario
{
    public int ID { get; set; }
    public string Usuario { get; set; }
    public string RFC { get; set; }
    public string TipoLicencia { get; set; }
    public int LimiteRFCs { get; set; }
    public int Nlicencias { get; set; }
    public string Correo { get; set; }
    public string Correo2 { get; set; }
    public string Telefono { get; set; }
    public string CodigoPostal { get; set; }
    public string NombreRazonSocial { get; set; }
    public string NSystem { get; set; }
    public decimal NSystemVersion { get; set; }
    public string NSystemWEB { get; set; }
    public string ServerTipo { get; set; }
    public string Server { get; set; } = string.Empty;

    public string DB { get; set; } = string.Empty;

    /// <summary>
    /// Every string except Server and DB is set here; those two come from their initializers. All
    /// string members therefore start non-null, unlike oUs, where Telefono, CodigoPostal and
    /// ServerTipo start null.
    /// </summary>
    public oUsuario()
    {
        ID = 0;
        Usuario = string.Empty;
        RFC = string.Empty;
        TipoLicencia = "Demo";
        LimiteRFCs = 3;
        Nlicencias = 1;
        Correo = string.Empty;
        Correo2 = "soporte@empresa.example";
        Telefono = string.Empty;
        CodigoPostal = string.Empty;
        NombreRazonSocial = string.Empty;
        NSystem = "ObleNo";
        NSystemVersion = 0;
        NSystemWEB = "";
        ServerTipo = "";
    }
}
