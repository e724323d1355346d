/*
 * Renders an IEPS table with one row for each field in IepsFields.All whose label starts with
 * "Base ". Each row pairs that field with the field whose label is the same text with "Impuesto "
 * in place of "Base ". On every render it reads the base and tax amounts for the current Source
 * from Presentation, formats them as currency and marks zero amounts with a "zero" class. The two
 * buttons in each row do no work of their own: they raise Detail with the Source, the kind of
 * detail and the row's base field, and the parent responds.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObleNo.UI.Components;

/// <summary>
/// Lista de filas de IEPS alineada visualmente con la sección de IVA:
/// tasa a la izquierda, base e impuesto al centro y acciones a la derecha.
/// Cada acción reutiliza el flujo existente de IEPS e integración de impuestos.
/// </summary>
public class IepsIntegrationRows : ComponentBase
{
    [Parameter, EditorRequired] public TransferredIepsPresentation Presentation { get; set; } = default!;
    [Parameter] public IvaIntegrationSource Source { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<IepsDetailRequest> Detail { get; set; }

    /// <summary>
    /// Built once per component instance from IepsFields.All. Parameter changes do not rebuild it;
    /// only the amounts read at render time change.
    /// </summary>
    private IReadOnlyList<IepsRow> Rows { get; } = BuildRows();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iva-rows-container");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "iva-table");
        builder.AddMarkupContent(4, "<thead><tr><th class=\"th-tax\" scope=\"col\">Tasa / IEPS</th><th class=\"th-number\" scope=\"col\">Base</th><th class=\"th-number\" scope=\"col\">Impuesto</th><th class=\"th-actions\" scope=\"col\">Acciones</th></tr></thead>");
        builder.OpenElement(5, "tbody");
        foreach (var row in Rows)
        {
            // Amounts are read on every render, so a new Source or Presentation from the parent
            // shows without rebuilding Rows. A row with no paired tax field shows 0.
            var baseValue = Presentation.Value(Source, row.BaseField);
            var taxValue = row.TaxField is null ? 0m : Presentation.Value(Source, row.TaxField);

            builder.OpenElement(6, "tr");
            // Keying by the cleaned label lets Blazor match rows across renders. Cleaned labels
            // must therefore be distinct, because Blazor rejects duplicate keys within one list.
            builder.SetKey(row.Label);

            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "class", "td-tax");
            builder.AddContent(9, row.Label);
            builder.CloseElement();

            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "td-number");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "value-base " + (baseValue == 0m ? "zero" : "active"));
            builder.AddContent(15, baseValue.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(17, "td");
            builder.AddAttribute(18, "class", "td-number");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "value-tax " + (taxValue == 0m ? "zero" : "active"));
            builder.AddContent(21, taxValue.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddAttribute(24, "class", "td-actions");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "iva-row-actions");

            builder.OpenComponent<IconButton>(27);
            builder.AddComponentParameter(28, "Variant", "secondary");
            // Integration detail is offered only when there is a base amount, so a zero base
            // disables it. The Concepts button below stays enabled unless Busy.
            builder.AddComponentParameter(29, "Disabled", Busy || baseValue == 0m);
            builder.AddComponentParameter(30, "title", "Ver integración de " + row.BaseField.Label);
            builder.AddComponentParameter(31, "aria-label", "Ver integración de " + row.BaseField.Label);
            // The lambda captures this iteration's row, so each button reports its own base field.
            builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Detail.InvokeAsync(new IepsDetailRequest(Source, IvaDetailKind.Integration, row.BaseField))));
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(34, "Integración")));
            builder.CloseComponent();

            builder.OpenComponent<IconButton>(36);
            builder.AddComponentParameter(37, "Variant", "secondary");
            builder.AddComponentParameter(38, "Disabled", Busy);
            builder.AddComponentParameter(39, "title", "Consultar conceptos de " + row.BaseField.Label);
            builder.AddComponentParameter(40, "aria-label", "Consultar conceptos de " + row.BaseField.Label);
            builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Detail.InvokeAsync(new IepsDetailRequest(Source, IvaDetailKind.Concepts, row.BaseField))));
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddContent(43, "Conceptos")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Example: a field labelled "Base X" is kept, its tax field is the one labelled "Impuesto X"
    /// (compared ignoring case), and the row label becomes "X". Replace changes every "Base " in
    /// the label, not only the prefix. When no field matches, FirstOrDefault leaves TaxField null.
    /// </summary>
    private static IReadOnlyList<IepsRow> BuildRows() =>
        IepsFields.All
            .Where(x => x.Label.StartsWith("Base ", StringComparison.OrdinalIgnoreCase))
            .Select(baseField => new IepsRow(
                CleanBaseLabel(baseField.Label),
                baseField,
                IepsFields.All.FirstOrDefault(x => x.Label.Equals(baseField.Label.Replace("Base ", "Impuesto ", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase))))
            .ToArray();

    private static string CleanBaseLabel(string rawLabel)
    {
        // Removes "Base" only as a whole word, in any case, then trims the space left at the ends.
        // A null label becomes an empty string.
        return Regex.Replace(rawLabel ?? string.Empty, "\\bBase\\b", string.Empty, RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>Identidad de una fila IEPS (sin "Base"/"Impuesto" en la etiqueta).</summary>
    private sealed record IepsRow(string Label, IepsField BaseField, IepsField TaxField);
}
