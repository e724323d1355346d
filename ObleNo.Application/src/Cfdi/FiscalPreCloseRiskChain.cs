using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// The nonconforming CFDI of a pre-close package as one explorer result: each document carries its
/// fiscal risk, so the chain view can group the invoices, notes and payments around every risk.
/// </summary>
public static class FiscalPreCloseRiskChain
{
    public static CfdiExplorerResult Build(FiscalPreCloseApiData data)
    {
        var documents = data.lstNoConformesGuiaSATREmitidos.Select((row, index) => Document(row, "Emitidos", index))
            .Concat(data.lstNoConformesGuiaSATRRecibidos.Select((row, index) => Document(row, "Recibidos", index)))
            .ToArray();
        return new CfdiExplorerResult { Mode = CfdiExplorerSearchMode.Rfc, Comprobantes = documents.Select(x => x.Comprobante!).ToArray(), Documents = documents };
    }

    private static CfdiExplorerDocument Document(oVisorCFDINoConformesGuiaSATR source, string direction, int index)
    {
        // Same-named properties of the same type are copied; the payment's paid document becomes
        // the chain root, as IdDocumento does for explorer rows.
        var comprobante = new HistorialRfcComprobante();
        var properties = typeof(HistorialRfcComprobante).GetProperties().Where(x => x.CanWrite).ToDictionary(x => x.Name);
        foreach (var property in typeof(oVisorCFDINoConformesGuiaSATR).GetProperties())
            if (properties.TryGetValue(property.Name, out var target) && target.PropertyType == property.PropertyType) target.SetValue(comprobante, property.GetValue(source));
        comprobante.Origen = direction;
        comprobante.IdDocumento = source.IdDocumentoPago;
        var risk = string.IsNullOrWhiteSpace(source.RiesgoFiscal) ? source.Categoria : source.RiesgoFiscal;
        // The index keeps two rows of one UUID (a payment applied to two invoices) apart.
        return new CfdiExplorerDocument($"PRECIERRE-RIESGO|{direction}|{source.UUID}|{index}", CfdiExplorerDocumentKind.Comprobante,
            source.UUID, direction, FiscalPreClosePpdDetail.Effect(source.TipoDeComprobante), source.FechaCFDI, source.EjercicioCFDI, source.PeriodoCFDI,
            source.DiaCFDI, source.Serie, source.Folio, source.EmisorRFC, source.EmisorNombre, source.ReceptorRFC, source.ReceptorNombre,
            source.EstadoComprobante, source.Moneda, source.SubTotal, source.Descuento, source.Total, Risk: risk, Comprobante: comprobante);
    }
}
