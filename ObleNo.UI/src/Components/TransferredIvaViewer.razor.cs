/*
 * Exposes the transferred IVA presentation and lets the parent handle detail and export requests
 * through callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.Application.Cfdi;
namespace ObleNo.UI.Components;

public partial class TransferredIvaViewer
{
    [Parameter, EditorRequired]
    public TransferredIvaPresentation Presentation { get; set; } = null!;

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<IvaDetailRequest> Detail { get; set; }

    [Parameter]
    public EventCallback<IvaIntegrationSource> Export { get; set; }

    private Task HandleKey(KeyboardEventArgs e)
    {
        // Alt+Numpad1 exports the income source and Alt+Numpad2 the payment source; any other key
        // returns a completed task and invokes nothing.
        if (e.AltKey && e.Code == "Numpad1")
            return Export.InvokeAsync(IvaIntegrationSource.Income);
        return e.AltKey && e.Code == "Numpad2"
            ? Export.InvokeAsync(IvaIntegrationSource.Payment)
            : Task.CompletedTask;
    }
}
