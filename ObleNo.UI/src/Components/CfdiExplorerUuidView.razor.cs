/*
 * Shows the results of a UUID search as four headline metrics, with the selection and open
 * callbacks passed through for the markup.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class CfdiExplorerUuidView : ComponentBase
{
    [Parameter, EditorRequired] public CfdiExplorerResult Result { get; set; } = new();
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<CfdiExplorerDocument> SelectDocument { get; set; }
    [Parameter] public EventCallback<CfdiExplorerOpenRequest> OpenDocument { get; set; }

    /// <summary>
    /// Rebuilt from Result on each read. "N0" formats counts with no decimals, and "C2" formats the
    /// amount as currency with two decimals.
    /// </summary>
    private IReadOnlyList<DashboardKpi> Metrics =>
    [
        new("CFDI localizados", Result.UniqueCfdi, "N0", "primary", "Coincidencias del UUID"),
        new("Emitidos", Result.Issued, "N0", "issued", "Comprobantes emitidos"),
        new("Recibidos", Result.Received, "N0", "received", "Comprobantes recibidos"),
        new("Importe localizado", Result.Amount, "C2", "income", "Suma de comprobantes")
    ];
}
