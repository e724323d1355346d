/*
 * Turns one PPD pre-close row into a single-document explorer result shaped like a UUID search.
 * Build first copies matching properties into a history comprobante by reflection. It then
 * overrides the origin, link, id, amount validation and stamp date. Finally it wraps the
 * comprobante in an explorer document keyed by direction and UUID.
 */
using System.Globalization;
using System.Reflection;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;

namespace ObleNo.Application.Cfdi;

public static class FiscalPreClosePpdDetail
{
    public static (CfdiExplorerResult Result, CfdiExplorerDocument Document) Build(olstVisorSATInresosPPDR source, string direction)
    {
        var comprobante = Copy(source);
        comprobante.Origen = direction;
        comprobante.Vinculo = source.UuidO;
        comprobante.IdDocumento = source.UuidO;
        // Formatted as currency in the current culture; for example, 1234.5 gives "$1,234.50"
        // under en-US.
        comprobante.ValidacionImportes = source.ValidacionImportes.ToString("C2", CultureInfo.CurrentCulture);
        // The current culture is tried before the invariant culture; if both parses fail,
        // FechaTimbrado keeps whatever value Copy left in it.
        if (DateTime.TryParse(source.FechaTimbrado, CultureInfo.CurrentCulture, DateTimeStyles.None, out var stampDate) || DateTime.TryParse(source.FechaTimbrado, CultureInfo.InvariantCulture, DateTimeStyles.None, out stampDate))
            comprobante.FechaTimbrado = stampDate;
        // The id has the form PRECIERRE-PPD|direction|UUID, so the same UUID seen from two
        // directions gets two distinct ids.
        var document = new CfdiExplorerDocument("PRECIERRE-PPD|" + direction + "|" + source.UUID, CfdiExplorerDocumentKind.Comprobante,
            source.UUID, direction, Effect(source.TipoDeComprobante), source.FechaCFDI, source.EjercicioCFDI, source.PeriodoCFDI, source.DiaCFDI,
            source.Serie, source.Folio, source.EmisorRFC, source.EmisorNombre, source.ReceptorRFC, source.ReceptorNombre,
            source.EstadoComprobante, source.Moneda, source.SubTotal, source.Descuento, source.Total, Risk: "", Comprobante: comprobante);
        // The same document instance is returned both inside the result and as the second tuple
        // element.
        return (new CfdiExplorerResult { Mode = CfdiExplorerSearchMode.Uuid, Query = source.UUID, Comprobantes = [comprobante], Documents = [document] }, document);
    }

    private static HistorialRfcComprobante Copy(olstVisorSATInresosPPDR source)
    {
        var target = new HistorialRfcComprobante();
        // Target names are matched ignoring case, and a value is set only when the target
        // property's type accepts the source type, so a string source is not written into a
        // property of another type.
        var properties = typeof(HistorialRfcComprobante).GetProperties().Where(property => property.CanWrite).ToDictionary(property => property.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var property in typeof(olstVisorSATInresosPPDR).GetProperties().Where(property => property.CanRead))
            if (properties.TryGetValue(property.Name, out var targetProperty) && targetProperty.PropertyType.IsAssignableFrom(property.PropertyType)) targetProperty.SetValue(target, property.GetValue(source));
        return target;
    }

    /// <summary>
    /// Maps a comprobante type to its one-letter code. A single character is just upper-cased, so
    /// "i" gives "I". Otherwise the first keyword found, checked in the order ingreso, egreso,
    /// pago, nómina, decides, so "Ingreso por pago" gives "I". Null becomes an empty string, and
    /// unmatched text comes back trimmed.
    /// </summary>
    internal static string Effect(string? value)
    {
        var text = value?.Trim() ?? "";
        if (text.Length == 1) return text.ToUpperInvariant();
        if (text.Contains("ingreso", StringComparison.OrdinalIgnoreCase)) return "I";
        if (text.Contains("egreso", StringComparison.OrdinalIgnoreCase)) return "E";
        if (text.Contains("pago", StringComparison.OrdinalIgnoreCase)) return "P";
        if (text.Contains("nómina", StringComparison.OrdinalIgnoreCase) || text.Contains("nomina", StringComparison.OrdinalIgnoreCase)) return "N";
        return text;
    }
}
