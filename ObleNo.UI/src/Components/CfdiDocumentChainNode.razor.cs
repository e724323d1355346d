/*
 * Code-behind for a Razor component that shows one chain entry, with a Selected/SelectedChanged
 * pair usable with @bind-Selected and a helper that shortens long strings.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class CfdiDocumentChainNode
{
    [Parameter, EditorRequired]
    public CfdiDocumentChainEntry Node { get; set; } = default!;

    [Parameter]
    public bool Selected { get; set; }

    [Parameter]
    public EventCallback<CfdiDocumentChainEntry> SelectedChanged { get; set; }

    private static string Short(string value)
    {
        // Strings over 20 characters become the first 12, an ellipsis and the last 7, so a
        // 36-character value shows as 20 characters; shorter values pass through unchanged.
        return value.Length > 20 ? value[..12] + "…" + value[^7..] : value;
    }
}
