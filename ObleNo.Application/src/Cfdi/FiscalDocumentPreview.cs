/*
 * Builds a flat preview of a fiscal document in which every field is a string or decimal that
 * defaults to empty or zero. One factory copies the fields that the cancelled-document viewer
 * object carries. The other reads public properties from any source object by reflection, trying
 * several candidate names per field. When no name matches, it falls back to the viewer object's
 * field or to empty or zero. Text and Amount both rely on Value for the name lookup.
 */
namespace ObleNo.Application.Cfdi;

public sealed record FiscalDocumentPreview(
    string Uuid = "", string Direction = "", string Effect = "", string Status = "", string Series = "", string Folio = "", string Date = "", string StampDate = "",
    string IssuerRfc = "", string IssuerName = "", string ReceiverRfc = "", string ReceiverName = "", string PaymentMethod = "", string PaymentForm = "", string Currency = "",
    decimal Subtotal = 0m, decimal Discount = 0m, decimal Total = 0m,
    string CfdiUse = "", string IssuerRegime = "", string ReceiverRegime = "", string Concepts = "")
{
    /// <summary>
    /// Only the identity, parties, dates and status are carried over, and the total comes from
    /// Monto; Series, Folio, payment, currency, regime, use and concepts stay empty, and Subtotal
    /// and Discount stay zero.
    /// </summary>
    public static FiscalDocumentPreview From(CalnoTia.VisorCFDI.oVisorCfdiCancelados document) => new(
        document.UUID, document.Tipo, document.EfectoComprobante, document.Estatus, Folio: "", Date: document.FechaEmision, StampDate: document.FechaCertificacionSat,
        IssuerRfc: document.RfcEmisor, IssuerName: document.NombreEmisor, ReceiverRfc: document.RfcReceptor, ReceiverName: document.NombreReceptor,
        PaymentMethod: "", PaymentForm: "", Currency: "", Subtotal: 0m, Discount: 0m, Total: document.Monto,
        CfdiUse: "", IssuerRegime: "", ReceiverRegime: "", Concepts: "");

    /// <summary>
    /// For each field the candidate names are tried left to right, and the first one that is
    /// present with a non-null value wins; otherwise the viewer object's field or an empty string
    /// is used, and Series and Folio always fall back to empty.
    /// </summary>
    public static FiscalDocumentPreview From(object source, CalnoTia.VisorCFDI.oVisorCfdiCancelados document) => new(
        Text(source, "UUID", "Uuid") ?? document.UUID,
        Text(source, "TipoConsulta", "Tipo") ?? document.Tipo,
        Text(source, "TipoDeComprobante", "EfectoComprobante") ?? document.EfectoComprobante,
        Text(source, "EstadoComprobante", "Estatus") ?? document.Estatus,
        Text(source, "Serie") ?? string.Empty,
        Text(source, "Folio") ?? string.Empty,
        Text(source, "FechaCFDI", "FechaEmision") ?? document.FechaEmision,
        Text(source, "FechaTimbrado", "FechaCertificacionSat") ?? document.FechaCertificacionSat,
        IssuerRfc: Text(source, "EmisorRFC", "RfcEmisor") ?? document.RfcEmisor,
        IssuerName: Text(source, "EmisorNombre", "NombreEmisor") ?? document.NombreEmisor,
        ReceiverRfc: Text(source, "ReceptorRFC", "RfcReceptor") ?? document.RfcReceptor,
        ReceiverName: Text(source, "ReceptorNombre", "NombreReceptor") ?? document.NombreReceptor,
        PaymentMethod: Text(source, "MetodoDePago", "MetodoPago") ?? string.Empty,
        PaymentForm: Text(source, "FormaDePago", "FormaPago") ?? string.Empty,
        Currency: Text(source, "Moneda") ?? string.Empty,
        Subtotal: Amount(source, "SubTotal", "Subtotal"),
        Discount: Amount(source, "Descuento"),
        Total: Amount(source, "Total", "Monto", "ImpPagado", fallback: document.Monto),
        CfdiUse: Text(source, "ReceptorUsoCFDI", "UsoCFDI", "IngresoUsoCFDI") ?? string.Empty,
        IssuerRegime: Text(source, "EmisorRegimenFiscal", "RegimenFiscalEmisor") ?? string.Empty,
        ReceiverRegime: Text(source, "ReceptorRegimenFiscal", "RegimenFiscalReceptor", "RegimenFiscal") ?? string.Empty,
        Concepts: Text(source, "Conceptos") ?? string.Empty);

    /// <summary>
    /// Non-null values are formatted with the invariant culture, so a decimal 1234.5 becomes
    /// "1234.5" whatever the machine's culture is.
    /// </summary>
    private static string? Text(object source, params string[] names) => Value(source, names) is { } value ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : null;

    private static decimal Amount(object source, string name, string? alternative = null, string? secondAlternative = null, decimal fallback = 0m)
    {
        // Unset or blank alternatives are dropped so only real names are searched; Amount(source,
        // "Descuento") looks up just that one name.
        var value = Value(source, new[] { name, alternative, secondAlternative }.Cast<string>().Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
        if (value is null) return fallback;
        // A missing value, or one that cannot be converted such as a non-numeric string, yields
        // the fallback, which is zero unless the caller passes one, as Total does with Monto.
        try { return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return fallback; }
    }

    private static object? Value(object source, IReadOnlyList<string> names)
    {
        var properties = source.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        foreach (var name in names)
            if (properties.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.GetValue(source) is { } value) return value;
        return null;
    }
}
