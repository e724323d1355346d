/*
 * Links a taxpayer to a user through UsuarioID. It holds the taxpayer's RFC, business name, logo
 * path and regime, and the key, certificate and password strings stored for it. It also holds a
 * year and a month for the RIF reduction.
 */
namespace CalnoTia.Objetos.Licencias;

public class oUsuarioContribuyente
{
    public int ID { get; set; }
    public int UsuarioID { get; set; }
    public string RFC { get; set; }
    public string RazonSocial { get; set; }
    public string RutaLogo { get; set; }
    public string Regimen { get; set; }
    public string CIEC { get; set; }
    public string eFirmaKey { get; set; }
    public string eFirmaCer { get; set; }
    public string eFirmaPass { get; set; }
    public string SellosKey { get; set; }
    public string SellosCer { get; set; }
    public string eSellosPass { get; set; }
    public string LlavePFX { get; set; }
    public string ContrasenaPFX { get; set; }
    public int AñoAltaReduccionRIF { get; set; }
    public int MesAltaReduccionRIF { get; set; }

    /// <summary>
    /// Every string starts empty and every number starts at 0, so AñoAltaReduccionRIF and
    /// MesAltaReduccionRIF read 0 until a caller sets them.
    /// </summary>
    public oUsuarioContribuyente()
    {
        ID = 0;
        UsuarioID = 0;
        RFC = string.Empty;
        RazonSocial = string.Empty;
        RutaLogo = string.Empty;
        Regimen = string.Empty;
        CIEC = string.Empty;
        eFirmaKey = string.Empty;
        eFirmaCer = string.Empty;
        eFirmaPass = string.Empty;
        SellosKey = string.Empty;
        SellosCer = string.Empty;
        eSellosPass = string.Empty;
        LlavePFX = string.Empty;
        ContrasenaPFX = string.Empty;
        AñoAltaReduccionRIF = 0;
        MesAltaReduccionRIF = 0;
    }
}
