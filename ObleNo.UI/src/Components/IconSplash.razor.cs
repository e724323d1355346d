/*
 * Shows a startup screen with fixed branding, a track element and a status line showing Message.
 */
using Microsoft.AspNetCore.Components;
namespace ObleNo.UI.Components;
public class IconSplash : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "icon-splash");
        // Role status with aria-live polite makes assistive technology announce a changed Message
        // without interrupting the user.
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-live", "polite");
        __builder.AddMarkupContent(4, "<div class=\"splash-brand\"><h1>Icon<span>XML</span></h1><p>Tu información fiscal, en tu escritorio.</p></div>\n    ");
        __builder.AddMarkupContent(5, "<div class=\"splash-track\"><span></span></div>\n    ");
        __builder.OpenElement(6, "p");
        __builder.AddAttribute(7, "class", "splash-status");
        __builder.AddContent(8, Message);
        __builder.CloseElement();
        __builder.CloseElement();
    }
    [Parameter] public string Message { get; set; } = "Preparando tu espacio de trabajo…";
}
