/*
 * Carries one CFDI explorer document into the markup half of this partial component, along with a
 * busy flag and the callbacks the parent handles for selecting or opening it.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class CfdiExplorerDocumentActions : ComponentBase
{
    [Parameter, EditorRequired] public CfdiExplorerDocument Document { get; set; } = default!;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<CfdiExplorerDocument> SelectDocument { get; set; }
    [Parameter] public EventCallback<CfdiExplorerOpenRequest> OpenDocument { get; set; }
}
