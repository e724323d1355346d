/*
 * Displays a fiscal pre-close result and maps its status to a Spanish label. Any status other than
 * Warning or Blocked reads as ready for review.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class FiscalPreCloseSummary : ComponentBase
{
    [Parameter, EditorRequired] public FiscalPreCloseResult Result { get; set; } = null!;

    private static string StatusLabel(FiscalPreCloseStatus status) => status switch
    {
        FiscalPreCloseStatus.Warning => "Con observaciones",
        FiscalPreCloseStatus.Blocked => "Cierre bloqueado",
        _ => "Listo para revisión"
    };
}
