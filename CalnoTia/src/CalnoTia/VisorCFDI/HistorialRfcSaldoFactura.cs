namespace CalnoTia.VisorCFDI;

/// <summary>
/// Modelo compartido para la sección de Saldos de Facturas con Método de Pago PPD
/// del visor HistorialRfc.
/// </summary>
public class HistorialRfcSaldoFactura
{
    /// <summary>Serie de la factura.</summary>
    public string Serie { get; set; } = string.Empty;

    /// <summary>Folio de la factura.</summary>
    public string Folio { get; set; } = string.Empty;

    /// <summary>Monto total de la factura.</summary>
    public decimal Total { get; set; }

    /// <summary>Monto pagado mediante complementos de pago.</summary>
    public decimal PagadoComplementos { get; set; }

    /// <summary>Número de pagos recibidos.</summary>
    public int NumPagos { get; set; }

    /// <summary>Fecha del último pago en formato AAAAMMDD.</summary>
    public int UltimoPagoAAAAMMDD { get; set; }

    /// <summary>Monto pagado.</summary>
    public decimal Pagado { get; set; }

    /// <summary>Monto acumulado de Notas de Crédito.</summary>
    public decimal NotasCredito { get; set; }

    /// <summary>Número de Notas de Crédito.</summary>
    public int NumNC { get; set; }

    /// <summary>Notas de Crédito prorrateadas.</summary>
    public int NC_Prorrateada { get; set; }

    /// <summary>Conteo de monedas distintas (1 = uniforme, >1 = revisar).</summary>
    public int MonedasDistintas { get; set; }

    /// <summary>Saldo pendiente de pago.</summary>
    public decimal Saldo { get; set; }

    /// <summary>Estado del comprobante (ej. "Vigente", "Cancelado").</summary>
    public string EstadoComprobante { get; set; } = string.Empty;

    /// <summary>Estatus del saldo de la factura.</summary>
    public string EstatusSaldo { get; set; } = string.Empty;

    /// <summary>Vínculo hacia la relación de CFDIs de la factura.</summary>
    public string Vinculo { get; set; } = string.Empty;

    /// <summary>UUID del comprobante.</summary>
    public string UUID { get; set; } = string.Empty;

    /// <summary>Fecha de emisión del CFDI.</summary>
    public string FechaCFDI { get; set; } = string.Empty;

    /// <summary>RFC del emisor.</summary>
    public string EmisorRFC { get; set; } = string.Empty;

    /// <summary>Razón social del emisor.</summary>
    public string EmisorNombre { get; set; } = string.Empty;

    /// <summary>RFC del receptor.</summary>
    public string ReceptorRFC { get; set; } = string.Empty;

    /// <summary>Razón social del receptor.</summary>
    public string ReceptorNombre { get; set; } = string.Empty;

    /// <summary>Método de pago de la factura (típicamente "PPD").</summary>
    public string MetodoDePago { get; set; } = string.Empty;

    /// <summary>Forma de pago de la factura.</summary>
    public string FormaDePago { get; set; } = string.Empty;

    /// <summary>Clave de moneda ISO.</summary>
    public string Moneda { get; set; } = string.Empty;
}
