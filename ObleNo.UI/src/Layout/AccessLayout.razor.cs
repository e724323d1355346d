/*
 * Layout for the sign-in area: a branded header, the routed page inside a main element with id
 * access-workspace, and a footer, all in one container whose data-theme follows the shared
 * workspace theme.
 */
#pragma warning disable 1591

namespace ObleNo.UI.Layout
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using ObleNo.UI;
    using ObleNo.UI.Components;
    using ObleNo.UI.Layout;

    public class AccessLayout : LayoutComponentBase
    {
        [Inject]
        private ObleNo.Application.Workspace.WorkspaceState Workspace { get; set; } = null!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "access-app");
            // WorkspaceState is only read during rendering, and the layout does not subscribe to
            // theme changes, so it updates only when re-rendered.
            __builder.AddAttribute(2, "data-theme", Workspace.IsDark ? "dark" : "light");
            __builder.AddMarkupContent(
                3,
                "<header class=\"access-brand\"><strong>Icon<span>XML</span></strong><span>DESKTOP</span></header>\n    ");
            __builder.OpenElement(4, "main");
            __builder.AddAttribute(5, "id", "access-workspace");
            // Body is the page the router placed in this layout.
            __builder.AddContent(6, Body);
            __builder.CloseElement();
            __builder.AddMarkupContent(
                7,
                "\n    ");
            __builder.AddMarkupContent(8, "<footer>ObleNo · Tu información, conectada.</footer>");
            __builder.CloseElement();
        }
    }
}

#pragma warning restore 1591
