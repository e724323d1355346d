/*
 * Renders IVA amounts as clickable currency buttons, one per concept and direction, each totalling
 * the Importe of the matching result rows. Clicking a button passes the concept, direction, rate
 * and that total to the Selected callback.
 */
using System.Linq.Expressions;
using CalnoTia.Objetos.VisorImpuestos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.Application.Cfdi;
namespace ObleNo.UI.Components;

public partial class TransferredIvaMatrix
{
    private sealed record IvaRow(
        string Label,
        string Base,
        string Tax,
        decimal Rate);

    /// <summary>
    /// Base and Tax hold the concept names matched against result rows; only the 8% and 16%
    /// categories carry a nonzero rate.
    /// </summary>
    private static readonly IvaRow[] Rows =
    [
        new("No objeto", "Base No Objeto", "Impuesto No Objeto", 0m),
        new("Exento", "Base IVA Exento", "Impuesto IVA Exento", 0m),
        new("0%", "Base IVA 0%", "Impuesto IVA 0%", 0m),
        new("8%", "Base IVA 8%", "Impuesto IVA 8%", .08m),
        new("16%", "Base IVA 16%", "Impuesto IVA 16%", .16m),
        new("Otras tasas", "Base IVA Otras Tasas", "Impuesto IVA Otras Tasas", 0m)
    ];

    [Parameter, EditorRequired]
    public TransferredTaxesResult Result { get; set; } = null!;

    [Parameter]
    public EventCallback<TransferredTaxSelection> Selected { get; set; }

    private RenderFragment Amount(string concept, string direction, decimal rate) => builder =>
    {
        var value = Result.Rows
            .Where(x => x.TipoConsulta == direction && x.Concepto == concept)
            .Sum(x => x.Importe);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A zero total takes the zero style in either direction; otherwise Emitidos is styled as
        // transferred and any other direction as creditable.
        builder.AddAttribute(2, "class", value == 0m
            ? "tax-value zero"
            : direction == "Emitidos"
                ? "tax-value transferred"
                : "tax-value creditable");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () =>
            Selected.InvokeAsync(new TransferredTaxSelection("IVA", concept, direction, rate, value))));
        builder.AddContent(4, value.ToString("C2"));
        builder.CloseElement();
    };
}
