/*
 * Parameters and handlers for a confirmation dialog. Confirm and cancel raise the parent's
 * callbacks, and Escape cancels. While Busy is set, every handler does nothing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class IconConfirmDialog : ComponentBase
{
    /// <summary>
    /// Each instance builds its ids from a fresh GUID in "N" format (32 hex digits, no dashes), so
    /// two dialogs rendered at once never share an id.
    /// </summary>
    private readonly string titleId = "confirm-title-" + Guid.NewGuid().ToString("N");
    private readonly string messageId = "confirm-message-" + Guid.NewGuid().ToString("N");

    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback Confirmed { get; set; }
    [Parameter] public EventCallback Cancelled { get; set; }
    [Parameter] public string Title { get; set; } = "Confirmar operación";
    [Parameter] public string Message { get; set; } = "¿Deseas continuar?";
    [Parameter] public string ConfirmText { get; set; } = "Continuar";
    [Parameter] public string ConfirmVariant { get; set; } = "primary";
    [Parameter] public string Icon { get; set; } = "info";

    private Task Confirm() => Busy ? Task.CompletedTask : Confirmed.InvokeAsync();
    private Task Cancel() => Busy ? Task.CompletedTask : Cancelled.InvokeAsync();
    /// <summary>
    /// Every key other than Escape is ignored.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e.Key == "Escape" ? Cancel() : Task.CompletedTask;
}
