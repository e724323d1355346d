/*
 * Renders one retained tax as a card holding a table with one row per field and a closing
 * accumulated row, each row showing base and tax for issued and received. Every amount is a button
 * built by Amount or Total. Each one turns the field label or the tax name into a concept string,
 * looks its value up in Result for that concept and direction, and raises Selected with a
 * RetainedTaxSelection. Field labels are the link to Result: the tax concept of a row is its base
 * label with "Base " replaced by "Impuesto ".
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

/// <summary>
/// Matriz compacta de un impuesto retenido: Base / Impuesto para Emitidos y Recibidos por tasa más total acumulado,
/// dentro de la misma tarjeta.
/// </summary>
public class RetainedTaxMatrix : ComponentBase
{
    /// <summary>Nombre del impuesto (p.ej. "IVA", "ISR").</summary>
    [Parameter, EditorRequired]
    public string Tax { get; set; } = "";

    /// <summary>Resultado conservado de la consulta.</summary>
    [Parameter, EditorRequired]
    public RetainedTaxesResult Result { get; set; } = null!;

    /// <summary>Columnas del impuesto (las del modelo conservado).</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<RetainedTaxField> Fields { get; set; } = [];

    /// <summary>Se dispara con la selección de una celda.</summary>
    [Parameter]
    public EventCallback<RetainedTaxSelection> Selected { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "icon-card tax-matrix tax-retained-matrix");
        builder.AddAttribute(2, "data-tax", Tax);
        builder.AddAttribute(3, "aria-label", Tax + " retenido");

        builder.OpenElement(4, "header");
        builder.OpenElement(5, "h2");
        builder.AddContent(6, Tax);
        builder.AddContent(7, " retenido");
        builder.CloseElement();
        builder.AddMarkupContent(8, "<div class=\"tax-matrix-group\"><strong>Emitidos</strong><strong>Recibidos</strong></div>");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "tax-matrix-scroll");
        builder.OpenElement(12, "table");
        builder.AddMarkupContent(13, "<thead><tr><th>Tasa</th><th>Base</th><th>Impuesto</th><th>Base</th><th>Impuesto</th></tr></thead>");
        builder.OpenElement(14, "tbody");
        foreach (var field in Fields)
        {
            builder.OpenElement(15, "tr");
            // Rows are keyed by label, so labels must be unique within Fields, since Blazor does
            // not accept duplicate keys among siblings.
            builder.SetKey(field.Label);
            builder.OpenElement(16, "th");
            builder.AddContent(17, Label(field));
            builder.CloseElement();
            builder.OpenElement(18, "td");
            // The cell order is issued base, issued tax, received base, received tax, which
            // matches the five header columns above.
            builder.AddContent(19, Amount(field, true, false));
            builder.CloseElement();
            builder.OpenElement(20, "td");
            builder.AddContent(21, Amount(field, true, true));
            builder.CloseElement();
            builder.OpenElement(22, "td");
            builder.AddContent(23, Amount(field, false, false));
            builder.CloseElement();
            builder.OpenElement(24, "td");
            builder.AddContent(25, Amount(field, false, true));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The accumulated row reads the totals from Result under the plain "Base {Tax}" and
        // "Impuesto {Tax}" concepts. It does not add up the rows above.
        builder.OpenElement(26, "tr");
        builder.AddAttribute(27, "class", "tax-matrix-total");
        builder.AddMarkupContent(28, "<th>Acumulado</th>");
        builder.OpenElement(29, "td");
        builder.AddContent(30, Total("Base", true));
        builder.CloseElement();
        builder.OpenElement(31, "td");
        builder.AddContent(32, Total("Impuesto", true));
        builder.CloseElement();
        builder.OpenElement(33, "td");
        builder.AddContent(34, Total("Base", false));
        builder.CloseElement();
        builder.OpenElement(35, "td");
        builder.AddContent(36, Total("Impuesto", false));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Strips the "Base {Tax} " prefix so only the rate part remains. For example, with Tax "IVA",
    /// "Base IVA 16%" becomes "16%". A label without that prefix is shown unchanged.
    /// </summary>
    private string Label(RetainedTaxField field) => field.Label.Replace("Base " + Tax + " ", "");

    private RenderFragment Amount(RetainedTaxField field, bool issued, bool tax) => builder =>
    {
        // Derives the tax concept from the base label. For example, "Base IVA 16%" becomes
        // "Impuesto IVA 16%". Every occurrence of "Base " is replaced, not only the first.
        var concept = tax ? field.Label.Replace("Base ", "Impuesto ") : field.Label;
        var direction = issued ? "Emitidos" : "Recibidos";
        var value = Result.Value(concept, direction);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A zero value gets the "zero" style. Otherwise issued amounts are styled as transferred
        // and received amounts as creditable.
        builder.AddAttribute(2, "class", value == 0 ? "tax-value zero" : issued ? "tax-value transferred" : "tax-value creditable");
        // The handler captures the concept, direction and value as of this render, so a click
        // reports what was last drawn.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this,
            () => Selected.InvokeAsync(new RetainedTaxSelection(Tax, concept, direction, field.Rate, value))));
        // "C2" formats as currency with two decimals in the current culture.
        builder.AddContent(4, value.ToString("C2"));
        builder.CloseElement();
    };

    private RenderFragment Total(string kind, bool issued) => builder =>
    {
        // Any kind other than "Base" yields the tax concept, for example "Impuesto IVA".
        var concept = kind == "Base" ? "Base " + Tax : "Impuesto " + Tax;
        var direction = issued ? "Emitidos" : "Recibidos";
        var value = Result.Value(concept, direction);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", value == 0 ? "tax-value zero" : issued ? "tax-value transferred" : "tax-value creditable");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this,
            () => Selected.InvokeAsync(new RetainedTaxSelection(Tax, concept, direction, 0, value))));
        builder.AddContent(4, value.ToString("C2"));
        builder.CloseElement();
    };
}
