/*
 * Parameters for a metadata file panel: the document shown, a busy flag, and parent callbacks for
 * choosing and processing a file.
 */
using ObleNo.Application.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class SatMetadataFilePanel
{
    [Parameter] public SatMetadataDocument? Document { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback SelectFile { get; set; }
    [Parameter] public EventCallback Process { get; set; }
}
