/*
 * Maps dashboard labels to tone names and expands single-letter codes into Spanish labels.
 */
namespace ObleNo.UI.Components;

public static class DashboardPalette
{
    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant. Unknown labels cycle through six
    /// fallback tones by index, so index 7 gives 7 % 6 = 1, which is income.
    /// </summary>
    public static string Tone(string label, int index = 0)
        => label.ToUpperInvariant() switch
        {
            "INGRESOS" or "PRESUNTO" or "INGRESO" or "PRESUNTOS" or "I" => "income",
            "EGRESO" or "FIRMES" or "E" => "expense",
            "EXIGIBLES" or "PAGO" or "P" => "payment",
            "NÓMINA" or "DEFINITIVO" or "DEFINITIVOS" or "N" => "payroll",
            "RETENCIÓN" or "RETENCION" or "RETENCIONES" or "R" => "retention",
            "DESVIRTUADO" => "primary",
            "IVA" => "payroll",
            "IEPS" => "primary",
            "ISR" => "income",
            "SENTENCIAS" or "LOCALES TRASLADADOS" => "cost",
            "LOCALES RETENIDOS" => "payment",
            "GASTOS" => "cost",
            "EMITIDOS" => "issued",
            "RECIBIDOS" => "received",
            "FORMA PAGO" => "coral",
            "IMPUESTOS" => "issued",
            "RELACIONADOS CFDI" => "expense",
            "TEMPORALIDAD" => "violet",
            "USOCFD" => "received",
            "TRASLADO" or "T" => "transfer",
            _ => new[] { "primary", "income", "expense", "payment", "payroll", "cost" }[index % 6]
        };

    /// <summary>
    /// Unlike Tone, this match is case-sensitive: only uppercase single letters are expanded, and
    /// every other label is returned unchanged.
    /// </summary>
    public static string Label(string label)
        => label switch { "I" => "Ingreso", "E" => "Egreso", "P" => "Pago", "N" => "Nómina", "R" => "Retenciones", "T" => "Traslado", _ => label };
}
