/*
 * Turns any object's public numeric properties into labelled, formatted fiscal values by
 * reflection. PositiveValues keeps each numeric property whose name contains none of the metadata
 * fragments and whose value is above zero, and Create formats each one using the FiscalGridColumns
 * name rules. TaxSummary instead walks the fixed summary field list in its own order. For each
 * field, SummaryValue reads the named total and, when that total is zero and a detail prefix is
 * given, falls back to the sum of the matching detail properties.
 */
using System.Globalization;
using System.Reflection;

namespace ObleNo.UI.Components;

internal sealed record CfdiFiscalValue(string Key, string Label, string Display, decimal Value);

internal static class CfdiFiscalDetailProjection
{
    /// <summary>
    /// Fragments are matched case-insensitively anywhere in a property name, so any numeric
    /// property containing one of them is left out of PositiveValues.
    /// </summary>
    private static readonly string[] MetadataParts = ["CfdiID", "Ejercicio", "Periodo", "DiaCFDI", "DiaPago",
        "InformacionGlobalAño", "UltimoPagoAAAAMMDD"];

    /// <summary>
    /// Each entry holds the display label, the total property, and an optional prefix for detail
    /// properties that are summed when the total reads zero; a null prefix means no fallback.
    /// </summary>
    private static readonly (string Label, string Property, string? DetailPrefix)[] TaxSummaryFields =
    [
        ("Subtotal", "SubTotal", null),
        ("Descuento", "Descuento", null),
        ("IVA trasladado", "TotalTrasladosImpuestoIVA", "TotalTrasladosImpuestoIVA"),
        ("IEPS trasladado", "TotalTrasladosImpuestoIEPS", "TotalTrasladosImpuestoIEPS"),
        ("ISR retenido", "TotalRetencionesISR", "TotalRetencionesISR"),
        ("IVA retenido", "TotalRetencionesIVA", "TotalRetencionesIVA"),
        ("IEPS retenido", "TotalRetencionesIEPS", "TotalRetencionesIEPS"),
        ("Impuestos locales trasladados", "TotalImpuestosLocalesTrasladados", null),
        ("Impuestos locales retenidos", "TotalImpuestosLocalesRetenidos", null)
    ];

    /// <summary>
    /// Zero and negative values are dropped, and null property values come back from Create as null
    /// and are dropped as well.
    /// </summary>
    public static IReadOnlyList<CfdiFiscalValue> PositiveValues(object source)
        => source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(x => IsNumeric(x.PropertyType) && !MetadataParts.Any(part => x.Name.Contains(part, StringComparison.OrdinalIgnoreCase)))
            .Select(property => Create(source, property))
            .Where(x => x is not null && x.Value > 0)
            .Select(x => x!)
            .ToArray();

    /// <summary>
    /// Unlike PositiveValues, negative totals are kept; only zero results, including totals whose
    /// property is missing, are removed.
    /// </summary>
    public static IReadOnlyList<CfdiFiscalValue> TaxSummary(object source)
    {
        var properties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        return TaxSummaryFields
            .Select(field => SummaryValue(source, properties, field.Label, field.Property, field.DetailPrefix))
            .Where(value => value is not null && value.Value != 0)
            .Select(value => value!)
            .ToArray();
    }

    private static CfdiFiscalValue? SummaryValue(object source, IReadOnlyList<PropertyInfo> properties,
        string label, string propertyName, string? detailPrefix)
    {
        // A property name that matches nothing yields null, which DecimalValue turns into zero.
        var value = DecimalValue(properties.FirstOrDefault(property =>
            property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))?.GetValue(source));
        // Example: if TotalTrasladosImpuestoIVA is 0 and two numeric properties starting with that
        // name hold 160 and 40, the value becomes 200; the total itself is excluded so it is not
        // counted twice.
        if (value == 0 && detailPrefix is not null)
        {
            value = properties.Where(property => property.Name.StartsWith(detailPrefix, StringComparison.OrdinalIgnoreCase)
                    && !property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
                    && IsNumeric(property.PropertyType))
                .Sum(property => DecimalValue(property.GetValue(source)));
        }
        // Key is the total's property name, and Display uses two-decimal currency in the current
        // culture.
        return value == 0 ? null : new(propertyName, label, value.ToString("C2"), value);
    }

    private static CfdiFiscalValue? Create(object source, PropertyInfo property)
    {
        // A null value, such as an empty nullable, produces no entry.
        if (property.GetValue(source) is not { } raw) return null;
        var value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        // The format is chosen in this order: currency names get C2, ratio or measure names N4,
        // other fractional types N2, and integers N0. For example, a decimal named TasaOCuota
        // holding 0.16 shows four decimals.
        var display = FiscalGridColumns.IsCurrency(property.Name) ? value.ToString("C2")
            : value.ToString(FiscalGridColumns.IsRatioOrMeasure(property.Name) ? "N4"
                : type == typeof(decimal) || type == typeof(double) || type == typeof(float) ? "N2" : "N0");
        return new(property.Name, FiscalGridColumns.Label(property.Name), display, value);
    }

    private static bool IsNumeric(Type type) => (Nullable.GetUnderlyingType(type) ?? type) is var t
        && (t == typeof(decimal) || t == typeof(double) || t == typeof(float) || t == typeof(int)
            || t == typeof(long) || t == typeof(short));

    private static decimal DecimalValue(object? value)
        => value is null ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
}
