/*
 * Renders a "Conceptos" definition list for one item of any type by reading its public properties
 * through reflection, matched by name without regard to case. Text fields show the value's string
 * form. Money fields parse that string as a decimal and format it as currency. A missing property,
 * a null value, an empty string or an unparsable amount all show an em dash. Each field is written
 * inside its own region, so the field helper's inner sequence numbers never clash with the outer
 * ones.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class FiscalConceptPreview<TItem> : ComponentBase
{
    [Parameter, EditorRequired]
    public TItem Item { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "document-preview-section concept-preview");
        builder.AddMarkupContent(2, "<h4>Conceptos</h4>");
        builder.OpenElement(3, "dl");
        builder.AddAttribute(4, "class", "concept-preview-grid");
        // Read returns the first non-null match, so ObjetoImpDRPago is shown only when ObjetoImp
        // is absent or null.
        Field(builder, 5, null, "Objeto de impuesto", Text("ObjetoImp", "ObjetoImpDRPago"));
        Field(builder, 6, null, "Clave producto/servicio", Text("ClaveProdServ"));
        Field(builder, 7, null, "No. identificación", Text("NoIdentificacion"));
        Field(builder, 8, null, "Clave unidad", Text("ClaveUnidad"));
        Field(builder, 9, null, "Unidad", Text("Unidad"));
        Field(builder, 10, "concept-preview-wide", "Descripción", Text("Descripcion"));
        Field(builder, 11, null, "Valor unitario", Money("ValorUnitario"));
        Field(builder, 12, null, "Descuento", Money("Descuento"));
        Field(builder, 13, "concept-preview-total", "Importe", Money("Importe"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region opened at the caller's sequence keeps the inner numbers 0–5 local to each call.
    /// When css is null, the class attribute is left off entirely.
    /// </summary>
    static void Field(RenderTreeBuilder builder, int sequence, string? css, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        if (css is not null) builder.AddAttribute(1, "class", css);
        builder.OpenElement(2, "dt");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "dd");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    object? Read(params string[] names)
    {
        var p = typeof(TItem).GetProperties();
        // A name with no matching property, or whose property holds null, falls through to the
        // next name. If no name yields a value, the result is null.
        foreach (var n in names)
        {
            var v = p.FirstOrDefault(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.GetValue(Item);
            if (v is not null) return v;
        }
        return null;
    }

    string Text(params string[] names)
    {
        var s = Convert.ToString(Read(names));
        return string.IsNullOrEmpty(s) ? "—" : s;
    }

    string Money(params string[] names)
    {
        var v = Read(names);
        // The value goes through its current-culture string and back, for example 12.5m → "12.5" →
        // currency with two decimals. A non-numeric string gives the dash.
        return v is not null && decimal.TryParse(Convert.ToString(v), out var d) ? d.ToString("C2") : "—";
    }
}
