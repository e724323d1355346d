/*
 * Gives the timeline the chains, fiscal risk texts keyed by document UUID, and selection state,
 * plus helpers for risk lookup and shortening long strings.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public partial class PpdChainTimeline
{
    [Parameter] public IReadOnlyList<PpdChainGroup> Chains { get; set; } = Array.Empty<PpdChainGroup>();
    [Parameter] public IReadOnlyDictionary<string, string> FiscalRisks { get; set; } = new Dictionary<string, string>();
    [Parameter] public string SelectedKey { get; set; }
    [Parameter] public EventCallback<PpdChainDocument> Selected { get; set; }

    /// <summary>
    /// A node with no entry in FiscalRisks gets an empty string, which HasFiscalRisk counts as no
    /// risk.
    /// </summary>
    private string Risk(PpdChainDocument node)
        => FiscalRisks.TryGetValue(node.Source.UUID, out var r) ? r : "";

    private bool HasFiscalRisk(PpdChainGroup chain) => chain.Nodes.Any(node => !string.IsNullOrWhiteSpace(Risk(node)));

    /// <summary>
    /// A 30-character value becomes its first 12 characters, an ellipsis, then its last 8, which is
    /// 21 characters.
    /// </summary>
    private static string Short(string value)
        => value.Length <= 22 ? value : $"{value[..12]}…{value[^8..]}";
}
