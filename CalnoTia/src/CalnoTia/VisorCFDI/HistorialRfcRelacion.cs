namespace CalnoTia.VisorCFDI;

/// <summary>
/// Modelo compartido: relación plana CFDI origen → destino.
/// Incluye ambas claves para estado cruzado: UUID_Origen y UUID_Destino.
/// </summary>
public class HistorialRfcRelacion
{
    /// <summary>CFDI_ID del comprobante origen.</summary>
    public int CfdiID_Origen { get; set; }

    /// <summary>UUID del CFDI origen (clave para verificar su estado en vw_CFDIResumen).</summary>
    public string UUID_Origen { get; set; } = string.Empty;

    /// <summary>Vista (TAB) del CFDI origen: Recibidos / Devueltos / Propios.</summary>
    public string Vista_Origen { get; set; } = string.Empty;

    /// <summary>Estado del CFDI origen en vw_CFDIResumen.</summary>
    public string Estado_Origen { get; set; } = string.Empty;

    /// <summary>CFDI_ID del comprobante destino.</summary>
    public int CfdiID_Destino { get; set; }

    /// <summary>UUID destino. String.Empty si el CFDI fue borrado físicamente.</summary>
    public string UUID_Destino { get; set; } = string.Empty;

    /// <summary>Vista destino: Recibidos / Devueltos / Propios.</summary>
    public string Vista_Destino { get; set; } = string.Empty;

    /// <summary>Insignia: Interno / Externo.</summary>
    public string DestinoEnUniverso { get; set; } = string.Empty;

    /// <summary>Moneda del pago.</summary>
    public string MonedaP { get; set; } = string.Empty;

    /// <summary>Tipo de vínculo: PUE / PPD / CP / NC / NP / UNK.</summary>
    public string TipoVinculo { get; set; } = string.Empty;

    /// <summary>Monto pagado.</summary>
    public decimal ImpPagado { get; set; }

    /// <summary>Ejercicio (año) del pago.</summary>
    public int EjercicioPago { get; set; }

    /// <summary>Periodo (mes) del pago.</summary>
    public int PeriodoPago { get; set; }

    /// <summary>Día del pago.</summary>
    public int DiaPago { get; set; }
}
