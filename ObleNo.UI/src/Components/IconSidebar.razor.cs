/*
 * Renders the main sidebar: a brand link, fixed workspace links, the module menu and a footer.
 * Dash and DIOT are the only links checked against the license, using the license type of the
 * injected DesktopSession. A locked link gets the sidebar-cloud-feature class and a lock glyph but
 * keeps its href. The module list below them is an IconDesktopMenu that receives no parameters
 * here.
 */
using ObleNo.Application.Access;
using Microsoft.AspNetCore.Components;
namespace ObleNo.UI.Components;
public class IconSidebar : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "aside");
        __builder.AddAttribute(1, "class", "icon-sidebar");
        __builder.AddAttribute(2, "aria-label", "Menú principal");
        // The empty href resolves against the document base URL, so the brand leads to the root
        // route.
        __builder.AddMarkupContent(3, "<a class=\"brand\" href aria-label=\"ObleNo · Inicio\"><span class=\"brand-mark\">iX</span><span class=\"brand-name\">Icon<span>XML</span><small>DESKTOP</small></span></a>\n    ");
        __builder.OpenElement(4, "nav");
        __builder.AddMarkupContent(5, "<p class=\"nav-label\">ESPACIO DE TRABAJO</p>\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(6);
        // An empty href is the app root, and Match All makes this link active only on an exact
        // match, since a prefix match on the root would mark it active on every page.
        __builder.AddComponentParameter(7, "href", "");
        __builder.AddComponentParameter(8, "Match", Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All);
        __builder.AddComponentParameter(9, "title", "Inicio");
        __builder.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<IconGlyph>(11);
            __builder2.AddComponentParameter(12, "Name", "dashboard");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(13, "<span class=\"nav-text\">Inicio</span>");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, "\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(15);
        __builder.AddComponentParameter(16, "href", "contribuyentes");
        __builder.AddComponentParameter(17, "title", "Seleccionar contribuyente");
        __builder.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<IconGlyph>(19);
            __builder2.AddComponentParameter(20, "Name", "users");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(21, "<span class=\"nav-text\">Contribuyente</span>");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(22, "\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(23);
        __builder.AddComponentParameter(24, "href", "dash");
        // Locked is evaluated on each render, once for the class and again inside the content,
        // both times from Session.LicenseType at that moment.
        __builder.AddComponentParameter(25, "class", Locked("dash") ? "sidebar-cloud-feature" : null);
        __builder.AddComponentParameter(26, "title", "Dash · Panorama fiscal");
        __builder.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<IconGlyph>(28);
            __builder2.AddComponentParameter(29, "Name", "dashboard");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "<span class=\"nav-text\">Dash</span>");
            if (Locked("dash"))
            {
                __builder2.OpenComponent<IconGlyph>(31);
                __builder2.AddComponentParameter(32, "Name", "lock");
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(33, "\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(34);
        __builder.AddComponentParameter(35, "href", "impuestos/diot");
        // Applies the same lock rule as Dash, for the DIOT route.
        __builder.AddComponentParameter(36, "class", Locked("impuestos/diot") ? "sidebar-cloud-feature" : null);
        __builder.AddComponentParameter(37, "title", "DIOT");
        __builder.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<IconGlyph>(39);
            __builder2.AddComponentParameter(40, "Name", "layers");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(41, "<span class=\"nav-text\">DIOT</span>");
            if (Locked("impuestos/diot"))
            {
                __builder2.OpenComponent<IconGlyph>(42);
                __builder2.AddComponentParameter(43, "Name", "lock");
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(44, "\n        ");
        __builder.AddMarkupContent(45, "<p class=\"nav-label\">MÓDULOS</p>\n        ");
        __builder.OpenComponent<IconDesktopMenu>(46);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(47, "\n    ");
        // The footer is static apart from the glyph component.
        __builder.OpenElement(48, "div");
        __builder.AddAttribute(49, "class", "sidebar-foot");
        __builder.OpenComponent<IconGlyph>(50);
        __builder.AddComponentParameter(51, "Name", "desktop");
        __builder.CloseComponent();
        __builder.AddMarkupContent(52, "<span class=\"nav-text\">Aplicación Windows<small>Tu información, conectada.</small></span>");
        __builder.CloseElement();
        __builder.CloseElement();
    }
    [Parameter] public bool Collapsed { get; set; }
    /// <summary>
    /// Supplied by dependency injection, so a DesktopSession must be registered for the component
    /// to be created.
    /// </summary>
    [Inject] private DesktopSession Session { get; set; } = null!;
    /// <summary>
    /// True exactly when CanAccessRoute returns false for the session's license, so Locked("dash")
    /// decides both the class and the lock glyph on the Dash link.
    /// </summary>
    private bool Locked(string route) => !LicenseAccessPolicy.CanAccessRoute(Session.LicenseType, route);
}
