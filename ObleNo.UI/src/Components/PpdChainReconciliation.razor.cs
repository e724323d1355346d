/*
 * Declares the inputs this Razor component receives: a busy flag, the summary rows to show (empty
 * until set), and an export callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public partial class PpdChainReconciliation
{
    [Parameter] public bool Busy { get; set; }
    [Parameter] public IReadOnlyList<PpdChainSummary> Rows { get; set; } = Array.Empty<PpdChainSummary>();
    [Parameter] public EventCallback Export { get; set; }
}
