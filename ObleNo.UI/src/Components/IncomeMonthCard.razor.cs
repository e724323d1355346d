/*
 * Holds the parameters for a card bound to one required IncomeMonth, with two callbacks that each
 * pass an int to the parent.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class IncomeMonthCard : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public IncomeMonth Month { get; set; } = default!;

    [Parameter]
    public EventCallback<int> Detail { get; set; }

    [Parameter]
    public EventCallback<int> Taxes { get; set; }
}
