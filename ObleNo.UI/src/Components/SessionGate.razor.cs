/*
 * Renders its child content only while the session is authenticated, otherwise a sign-in card
 * linking to the access page. It subscribes to the session's Changed event on init and
 * unsubscribes on dispose, re-rendering on each change.
 */
namespace ObleNo.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ObleNo.Application.Access;

public class SessionGate : ComponentBase, IDisposable
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private DesktopSession Session { get; set; } = default!;
    protected override void OnInitialized() => Session.Changed += Changed;
    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher whatever thread raises Changed;
    /// the task is discarded so the handler stays void.
    /// </summary>
    private void Changed() => _ = InvokeAsync(StateHasChanged);
    public void Dispose() => Session.Changed -= Changed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Session.IsAuthenticated)
        {
            builder.AddContent(0, ChildContent);
            return;
        }
        builder.OpenComponent<IconCard>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(3, "<h2>Inicia sesión para continuar</h2>");
            content.AddMarkupContent(4, "<p>Accede con la cuenta vinculada a este equipo.</p>");
            content.AddMarkupContent(5, "<a class=\"icon-button primary\" href=\"acceso\">Ir al acceso</a>");
        }));
        builder.CloseComponent();
    }
}
