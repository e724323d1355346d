/*
 * Holds Emitidos and Recibidos counts for one voucher type, category, fiscal-risk label and
 * period.
 */
namespace CalnoTia.Objetos.Dash;

public class oDashRRiesgosFiscales
{
    public string TipoDeComprobante { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string RiesgoFIscal { get; set; } = string.Empty;
    public int Periodo { get; set; }
    public int Emitidos { get; set; }
    public int Recibidos { get; set; }
}
