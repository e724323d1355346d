/*
 * Parameters for a titled section that renders child markup supplied by the parent.
 */
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class EvidenceSection
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public RenderFragment ChildContent { get; set; } = default!;
}
