/*
 * Turns grid cell values into display text and CSS class names. GridColumn.Display formats a row's
 * value under the current culture, and uses currency format for decimals, doubles and floats when
 * FiscalGridColumns.IsCurrency accepts the column key. GridValuePresentation.Css marks numeric
 * values by their sign, unless the key looks like an identifier. GridExport pairs a list of rows
 * with a list of column names.
 */
using System.Globalization;

namespace ObleNo.UI.Components;

/// <summary>Exportación verificable de datos filtrados o seleccionados.</summary>
public sealed record GridExport<T>(IReadOnlyList<T> Rows, IReadOnlyList<string> Columns);

/// <summary>Columna visible y verificable de <see cref="IconGrid{TItem}"/>.</summary>
public sealed record GridColumn<T>(string Key, string Title, Func<T, IComparable> Value)
{
    /// <summary>Texto exportado y mostrado: mismos valores, control nativo propio.</summary>
    public string Display(T row)
    {
        string text;
        var current = Value(row);
        if (current is decimal value)
        {
            // Decimals that are not currency use a pattern with group separators that always shows
            // two decimals and adds further digits without padding, so 1234.5 becomes 1,234.50 in
            // an en-US culture.
            text = FiscalGridColumns.IsCurrency(Key)
                ? value.ToString("C2", CultureInfo.CurrentCulture)
                : value.ToString("#,##0.00##########################", CultureInfo.CurrentCulture);
        }
        else if (current is double doubleValue && FiscalGridColumns.IsCurrency(Key))
        {
            text = doubleValue.ToString("C2", CultureInfo.CurrentCulture);
        }
        else if (current is float floatValue && FiscalGridColumns.IsCurrency(Key))
        {
            text = floatValue.ToString("C2", CultureInfo.CurrentCulture);
        }
        else
        {
            // All other values go through Convert.ToString, including doubles and floats whose key
            // is not currency, and a null result becomes an empty string.
            text = Convert.ToString(Value(row), CultureInfo.CurrentCulture) ?? "";
        }

        return text;
    }
}

/// <summary>Presentación visual verificable de las cifras del grid local.</summary>
public static class GridValuePresentation
{
    public static string Css(string key, object? value)
    {
        // Only the listed numeric primitive types get a class; any other value, including null,
        // yields an empty string.
        var isNumber = value is byte or sbyte or short or ushort or int or uint or long or ulong or decimal or double or float;
        if (!isNumber) return "";
        // Keys that look like identifiers, periods, days or years get the plain numeric class with
        // no sign class; the Id prefix check ignores case, and the others match exactly.
        var isIdentifier = key.Equals("Id", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("Id", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("Periodo", StringComparison.Ordinal) || key.StartsWith("Ejercicio", StringComparison.Ordinal) ||
            key is "DiaCFDI" or "DiaPago" or "InformacionGlobalAño" or "Mes" or "Año" or "Anio" or "Codigo" or "Código";
        if (isIdentifier) return "grid-number";

        // NaN and infinities count as zero. Integer types are converted to decimal, so a long of
        // -3 gives -1 and the grid-negative class.
        var sign = value switch
        {
            decimal decimalValue => Math.Sign(decimalValue),
            double doubleValue when double.IsFinite(doubleValue) => Math.Sign(doubleValue),
            float floatValue when float.IsFinite(floatValue) => Math.Sign(floatValue),
            decimal or double or float => 0,
            _ => Math.Sign(Convert.ToDecimal(value))
        };
        return "grid-number " + (sign > 0 ? "grid-positive" : sign < 0 ? "grid-negative" : "grid-zero");
    }
}
