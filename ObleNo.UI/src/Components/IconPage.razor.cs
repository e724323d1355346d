/*
 * Lays out a page with a heading block of eyebrow, title and description, an optional actions area
 * beside it, and the page body below.
 */
using Microsoft.AspNetCore.Components;
namespace ObleNo.UI.Components;
public class IconPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "icon-page");
        __builder.OpenElement(2, "header");
        __builder.AddAttribute(3, "class", "page-heading");
        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "p");
        __builder.AddAttribute(6, "class", "eyebrow");
        __builder.AddContent(7, Eyebrow);
        __builder.CloseElement();
        __builder.OpenElement(8, "h1");
        // A tabindex of -1 lets script move focus to the heading while keeping it out of the tab
        // order.
        __builder.AddAttribute(9, "tabindex", "-1");
        __builder.AddContent(10, Title);
        __builder.CloseElement();
        __builder.OpenElement(11, "p");
        __builder.AddAttribute(12, "class", "page-description");
        __builder.AddContent(13, Description);
        __builder.CloseElement();
        __builder.CloseElement();
        // The actions wrapper is rendered only when Actions is given, so pages without actions get
        // no empty container.
        if (Actions is not null)
        {
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "page-actions");
            __builder.AddContent(16, Actions);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\n    ");
        __builder.AddContent(18, ChildContent);
        __builder.CloseElement();
    }
    [Parameter] [EditorRequired] public string Title { get; set; } = "";
    /// <summary>
    /// Description, Actions and ChildContent stay null when not passed, and a null Description or
    /// ChildContent renders nothing.
    /// </summary>
    [Parameter] public string Description { get; set; } = null!;
    [Parameter] public string Eyebrow { get; set; } = "OBLENO DESKTOP";
    [Parameter] public RenderFragment Actions { get; set; } = null!;
    [Parameter] public RenderFragment ChildContent { get; set; } = null!;
}
