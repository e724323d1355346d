/*
 * Shows one retained tax per rate: for each field it sums that field's base and tax properties
 * over all Rows, then offers buttons that raise Detail to ask for the integration or the concepts.
 * Rows are untyped objects, so Sum reads the named property by reflection on each row's runtime
 * type. Each Detail request carries Source, the detail kind, the field and Direction, plus an
 * empty final argument.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObleNo.UI.Components;

/// <summary>
/// Tabla de un impuesto retenido por tasa con acciones de integración y conceptos.
/// </summary>
public class RetainedTaxRows : ComponentBase
{
    /// <summary>Integración a la que pertenece.</summary>
    [Parameter]
    public IvaIntegrationSource Source { get; set; }

    /// <summary>Filas conservadas.</summary>
    [Parameter]
    public IReadOnlyList<object> Rows { get; set; } = Array.Empty<object>();

    /// <summary>Columnas del impuesto.</summary>
    [Parameter]
    public IReadOnlyList<RetainedTaxField> Fields { get; set; } = Array.Empty<RetainedTaxField>();

    /// <summary>Etiqueta direccional.</summary>
    [Parameter]
    public string Direction { get; set; } = "";

    /// <summary>Indica descarga o apertura en curso.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>CFDI y conceptos retenidos solicitados.</summary>
    [Parameter]
    public EventCallback<RetainedTaxDetail> Detail { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "iva-rows-container");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "iva-table retained-tax-table");
        builder.AddMarkupContent(4, "<thead><tr><th class=\"th-tax\">Tasa / Impuesto</th><th class=\"th-number\">Base</th><th class=\"th-number\">Impuesto</th><th class=\"th-actions\">Acciones</th></tr></thead>\n        ");
        builder.OpenElement(5, "tbody");
        foreach (var field in Fields)
        {
            // Both sums are recomputed from Rows on every render. They are 0 when Rows is empty.
            var baseAmount = Sum(field.BaseProperty);
            var taxAmount = Sum(field.TaxProperty);

            builder.OpenElement(6, "tr");
            // Keying by label requires labels to be unique within Fields.
            builder.SetKey(field.Label);

            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "class", "td-tax");
            // The displayed label comes from Clean, which keeps the tax name and rate.
            builder.AddContent(9, Clean(field.Label));
            builder.CloseElement();

            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "class", "td-number");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "value-base " + (baseAmount == 0 ? "zero" : "active"));
            builder.AddContent(14, baseAmount.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "td");
            builder.AddAttribute(16, "class", "td-number");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "value-tax " + (taxAmount == 0 ? "zero" : "active"));
            builder.AddContent(19, taxAmount.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "td");
            builder.AddAttribute(21, "class", "td-actions");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "iva-row-actions");

            builder.OpenComponent<IconButton>(24);
            builder.AddComponentParameter(25, "Variant", "secondary");
            // Because && binds tighter than ||, this reads Busy || (base is 0 and tax is 0).
            // Integration is therefore blocked while busy, or when the row has no amounts at all.
            builder.AddComponentParameter(26, "Disabled", Busy || baseAmount == 0 && taxAmount == 0);
            builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Detail.InvokeAsync(new RetainedTaxDetail(Source, IvaDetailKind.Integration, field, Direction, ""))));
            builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(29, "Integración")));
            builder.CloseComponent();

            builder.OpenComponent<IconButton>(30);
            builder.AddComponentParameter(31, "Variant", "secondary");
            // The concepts button is disabled only while busy, even for a row whose amounts are
            // all zero.
            builder.AddComponentParameter(32, "Disabled", Busy);
            builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Detail.InvokeAsync(new RetainedTaxDetail(Source, IvaDetailKind.Concepts, field, Direction, ""))));
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(35, "Conceptos")));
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
    /// For each row, finds the property by name on its runtime type. A missing property or a null
    /// value counts as 0. The cast unboxes, so the property must hold a decimal or decimal?; a
    /// boxed int or double, for example, throws InvalidCastException.
    /// </summary>
    private decimal Sum(string property) => Rows.Sum(x =>
        (decimal?)x.GetType().GetProperty(property)?.GetValue(x) ?? 0m);

    /// <summary>
    /// Removes the whole word "Base" in any letter case, then trims. For example, "Base IVA 16%"
    /// becomes "IVA 16%". A null label gives an empty string.
    /// </summary>
    private static string Clean(string value) => Regex.Replace(value ?? "", @"\bBase\b", "", RegexOptions.IgnoreCase).Trim();
}
