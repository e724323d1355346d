/*
 * Renders a menu tree as a nested list and uses itself again for any item that has children, so
 * each level is the same component. Each item takes one of three shapes: a collapsible group, a
 * navigation link, or a disabled label. Selected and LicenseType are passed unchanged to every
 * nested level. A click on a leaf at any depth therefore reaches the same handler, and every level
 * checks locks against the same license.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Workspace;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
public class IconMenuItems : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "ul");
        __builder.AddAttribute(1, "class", "icon-menu-items");
        foreach (var item in Items)
        {
            __builder.OpenElement(2, "li");
            // Keying on Id keeps each li tied to its item when the list changes, and Blazor
            // rejects duplicate keys among siblings, so Ids must be distinct within one level.
            __builder.SetKey(item.Id);
            // A null or empty Children list counts as a leaf, while an item with children is shown
            // as a group and its own Route is never rendered.
            if (item.Children is { Count: > 0 })
            {
                __builder.OpenElement(3, "details");
                __builder.OpenElement(4, "summary");
                __builder.AddContent(5, item.Title);
                __builder.AddContent(6, " ");
                __builder.AddMarkupContent(7, "<span aria-hidden=\"true\">›</span>");
                __builder.CloseElement();
                __builder.OpenComponent<IconMenuItems>(8);
                __builder.AddComponentParameter(9, "Items", item.Children);
                // The parent's callback is wrapped and passed down, so a click deep in the tree
                // invokes the top-level handler.
                __builder.AddComponentParameter(10, "Selected", EventCallback.Factory.Create(this, Selected));
                __builder.AddComponentParameter(11, "LicenseType", LicenseType);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else if (item.Route is not null)
            {
                __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(12);
                __builder.AddComponentParameter(13, "href", item.Route);
                // Locking only adds a class and the Cloud marker, and the href stays.
                __builder.AddComponentParameter(14, "class", IsLocked(item.Route) ? "menu-cloud-feature" : null);
                // NavLink passes this onclick to its anchor, and Selected carries no item data,
                // only that some leaf link was clicked.
                __builder.AddComponentParameter(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Selected.InvokeAsync()));
                __builder.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenElement(17, "span");
                    __builder2.AddContent(18, item.Title);
                    __builder2.CloseElement();
                    if (IsLocked(item.Route))
                    {
                        __builder2.OpenElement(19, "small");
                        __builder2.AddAttribute(20, "class", "cloud-lock");
                        __builder2.OpenComponent<IconGlyph>(21);
                        __builder2.AddComponentParameter(22, "Name", "lock");
                        __builder2.CloseComponent();
                        __builder2.AddContent(23, "Cloud");
                        __builder2.CloseElement();
                    }
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "menu-unavailable");
                __builder.AddAttribute(26, "aria-disabled", "true");
                __builder.AddContent(27, item.Title);
                __builder.AddContent(28, " ");
                __builder.AddMarkupContent(29, "<small>Pendiente de integrar</small>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
    [Parameter] public IReadOnlyList<DesktopMenuItem> Items { get; set; } = Array.Empty<DesktopMenuItem>();
    [Parameter] public EventCallback Selected { get; set; }
    [Parameter] public string LicenseType { get; set; } = "";
    /// <summary>
    /// True when the license policy refuses the route for the current LicenseType, which gives the
    /// link the cloud class and lock.
    /// </summary>
    private bool IsLocked(string route) => !LicenseAccessPolicy.CanAccessRoute(LicenseType, route);
}
