/*
 * Takes detail rows, a direction string and a busy flag from its parent, and reports detail
 * requests back as a boolean through Detail.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using CalnoTia.Objetos.VisorSAT;
namespace ObleNo.UI.Components;

public partial class TransferredLocalViewer
{
    [Parameter]
    public IReadOnlyList<olstVisorSATIngresosRDetalle> Rows { get; set; } =
        Array.Empty<olstVisorSATIngresosRDetalle>();

    [Parameter]
    public string Direction { get; set; } = "";

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<bool> Detail { get; set; }
}
