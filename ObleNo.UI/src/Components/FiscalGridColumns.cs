/*
 * Derives grid columns, readable labels and initial column visibility from a row type's public
 * properties by reflection. All creates one column per readable property whose type, after
 * unwrapping nullable, implements IComparable. The visibility helpers hide numeric columns that
 * are zero or null in every row. IsCurrency and IsRatioOrMeasure classify names by lowercase
 * fragments and also drive number formats in CfdiFiscalDetailProjection.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace ObleNo.UI.Components;

internal static partial class FiscalGridColumns
{
    public static IReadOnlyList<GridColumn<T>> All<T>()
        => typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(x => x.CanRead && typeof(IComparable).IsAssignableFrom(Nullable.GetUnderlyingType(x.PropertyType) ?? x.PropertyType))
            .Select(property => new GridColumn<T>(property.Name, Label(property.Name), row => property.GetValue(row) as IComparable))
            .ToArray();

    /// <summary>
    /// Works from declared property types: text, dates and other non-numeric properties always
    /// stay, while numeric ones stay only if some row is non-zero. Required names are added even
    /// when they match no property, and the ordinal set collapses duplicates.
    /// </summary>
    public static IReadOnlyCollection<string> VisibleWithNonZeroAmounts<T>(
        IReadOnlyList<T> rows, params string[] required)
        => typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => IsTextOrDate(property.PropertyType) || !IsNumeric(property.PropertyType)
                || rows.Any(row => IsNonZero(property.GetValue(row))))
            .Select(x => x.Name)
            .Concat(required)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Works from the runtime values returned by each column's getter, so it does not depend on
    /// property types.
    /// </summary>
    public static IReadOnlyCollection<string> VisibleWithNonZeroValues<T>(
        IReadOnlyList<T> rows, IReadOnlyList<GridColumn<T>> columns)
        => columns.Where(column => IsInitiallyVisible(rows, column))
            .Select(column => column.Key)
            .ToArray();

    /// <summary>
    /// Example: Total_ImpuestosIva becomes "Total ImpuestosIva", then the regex splits it to "Total
    /// Impuestos Iva", then Iva becomes IVA. The acronym replacements apply anywhere in the text,
    /// including inside longer words.
    /// </summary>
    public static string Label(string name)
        => WordBoundary().Replace(name.Replace('_', ' '), "$1 $2")
            .Replace("Uuid", "UUID", StringComparison.OrdinalIgnoreCase)
            .Replace("Rfc", "RFC", StringComparison.OrdinalIgnoreCase)
            .Replace("Cfdi", "CFDI", StringComparison.OrdinalIgnoreCase)
            .Replace("Iva", "IVA", StringComparison.OrdinalIgnoreCase)
            .Replace("Ieps", "IEPS", StringComparison.OrdinalIgnoreCase)
            .Replace("Isr", "ISR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The character classes include accented letters and ñ, so Spanish names split at the same
    /// lowercase-to-uppercase boundaries.
    /// </summary>
    [GeneratedRegex("([a-záéíóúñ0-9])([A-ZÁÉÍÓÚÑ])", RegexOptions.CultureInvariant)]
    private static partial Regex WordBoundary();

    /// <summary>
    /// Names ending in id and ratio or measure names are never currency. Otherwise a name counts as
    /// currency if it has a VA_, SA_, NA_ or DA_ prefix or contains a currency term; for example,
    /// ImporteTotal counts, but PagoId does not.
    /// </summary>
    internal static bool IsCurrency(string name)
        => name.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant() is { } lower
            && lower != "id" && !lower.EndsWith("id", StringComparison.Ordinal)
        && !IsRatioOrMeasure(lower)
        && (name.StartsWith("VA_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("SA_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("NA_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("DA_", StringComparison.OrdinalIgnoreCase)
            || CurrencyTerms.Any(lower.Contains));

    /// <summary>
    /// Underscores are removed before matching, so Tipo_Cambio and TipoCambio are classified the
    /// same way.
    /// </summary>
    internal static bool IsRatioOrMeasure(string name)
        => name.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant() is { } lower
            && (lower.StartsWith("tasa", StringComparison.Ordinal)
                || lower.StartsWith("tipocambio", StringComparison.Ordinal) || lower.Contains("porcentaje", StringComparison.Ordinal)
                || lower.Contains("numdias", StringComparison.Ordinal) || lower == "cantidad"
                || lower == "latitud" || lower == "longitud" || lower == "precisionmetros"
                || lower == "version" || lower == "nsystemversion");

    private static bool IsTextOrDate(Type type)
        => (Nullable.GetUnderlyingType(type) ?? type) is var effective
        && (effective == typeof(string) || effective == typeof(DateTime) || effective == typeof(DateOnly));

    private static bool IsNumeric(Type type)
        => (Nullable.GetUnderlyingType(type) ?? type) is var effective
        && (effective == typeof(decimal) || effective == typeof(double) || effective == typeof(float)
            || effective == typeof(int) || effective == typeof(long) || effective == typeof(short)
            || effective == typeof(uint) || effective == typeof(ulong) || effective == typeof(ushort));

    /// <summary>
    /// A column with only null values, or with any non-numeric value, stays visible; a numeric
    /// column needs at least one non-zero value.
    /// </summary>
    private static bool IsInitiallyVisible<T>(IReadOnlyList<T> rows, GridColumn<T> column)
    {
        var values = rows.Select(column.Value).Where(value => value is not null).ToArray();
        if (values.Length == 0 || values.Any(value => !IsNumeric(value!.GetType()))) return true;
        return values.Any(IsNonZero);
    }

    private static bool IsNonZero(object? value)
        => value is not null && Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture) != 0;

    /// <summary>
    /// Terms are matched as substrings of the lowercased name, so short terms such as base or pago
    /// also match inside longer names.
    /// </summary>
    private static readonly string[] CurrencyTerms = ["amount", "importe", "monto", "subtotal", "total",
        "descuento", "discount", "saldo", "base", "impuesto", "tax", "pagado", "pago", "debe", "haber",
        "valorunitario", "precio", "costo", "diferencia", "gravado", "exento", "percepcion", "deduccion",
        "retencion", "traslado", "facturado", "factura", "notacredito", "iva", "ieps", "isr"];
}
