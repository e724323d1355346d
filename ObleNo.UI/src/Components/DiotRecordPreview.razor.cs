/*
 * Builds the amount lines shown for one DIOT row. Three values come from DiotCalculations and six
 * are read straight from the row; zero amounts are dropped.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class DiotRecordPreview
{
    [Parameter, EditorRequired] public DiotRow? Item { get; set; }
    private IReadOnlyList<AmountItem> amounts = Array.Empty<AmountItem>();

    protected override void OnParametersSet()
    {
        // This runs again on every parameter set, so the list follows the current Item. Array
        // order is display order. If only IVA retenido is 160, one line shows.
        amounts = new[]
        {
            new AmountItem("Valor neto de actos", DiotCalculations.PaidActs(Item)),
            new AmountItem("IVA acreditable", DiotCalculations.CreditableVat(Item)),
            new AmountItem("IVA no acreditable", DiotCalculations.NonCreditableVat(Item)),
            new AmountItem("IVA retenido", Item.DA_IVARetenido),
            new AmountItem("Actos exentos de importación", Item.DA_ACTImportExentos),
            new AmountItem("Actos exentos nacionales", Item.DA_Exentos),
            new AmountItem("Actos a tasa 0%", Item.DA_Base0),
            new AmountItem("Actos no objeto nacionales", Item.DA_NoObjetoNacional),
            new AmountItem("No objeto sin establecimiento nacional", Item.DA_NoObjetoSinEstablecNacional)
        }.Where(x => x.Value != decimal.Zero).ToArray();
    }

    /// <summary>
    /// Blank or whitespace-only text is shown as an em dash.
    /// </summary>
    private static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
    private sealed record AmountItem(string Label, decimal Value);
}
