/*
 * Renders the user manual page: an IconPage whose body holds a toolbar with an "Abrir PDF" link,
 * an iframe embedding the same document, and a footer linking to the support page. The document
 * address comes from ManualDocument.FreshUrl. It is called once when the component instance is
 * created and kept in manualUrl. The link uses that address as it is, while the iframe uses
 * ManualViewerUrl, which adds viewer parameters. Nothing changes manualUrl after construction, so
 * every render of one instance shows the same address.
 */
using Microsoft.AspNetCore.Components;

#pragma warning disable 1591

namespace ObleNo.UI.Pages
{
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/manual")]
    public class Manual : ComponentBase
    {
        /// <summary>
        /// The part after # is a fragment that is not sent to the server. PDF viewers read it as
        /// open parameters: fit page width, show the toolbar and show the navigation panes. For
        /// example, an address ending in manual.pdf becomes
        /// manual.pdf#view=FitH&amp;toolbar=1&amp;navpanes=1.
        /// </summary>
        private string ManualViewerUrl => manualUrl
            + "#view=FitH&toolbar=1&navpanes=1";

        /// <summary>
        /// Field initializers run when the instance is constructed, before any render, so
        /// ManualViewerUrl always finds a value. Leaving the page and coming back creates a new
        /// instance, which calls FreshUrl again.
        /// </summary>
        private readonly string manualUrl = UI.Components.ManualDocument.FreshUrl();
        

        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::ObleNo.UI.Components.IconPage>(0);
            __builder.AddComponentParameter(1, "Title", "Manual de usuario");
            __builder.AddComponentParameter(2, "Eyebrow", "AYUDA OBLENO");
            __builder.AddComponentParameter(3, "Description", "Consulta la guía completa sin salir de tu espacio de trabajo.");
                __builder.AddAttribute(4, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenElement(5, "section");
                    __builder2.AddAttribute(6, "class", "manual-card");
                    __builder2.AddAttribute(7, "aria-labelledby", "manual-reader-title");
                    // Scope attribute on every element, so stylesheet rules scoped to this page
                    // match only its own elements.
                    __builder2.AddAttribute(8, "b-xls9rrqk0r");
                    __builder2.OpenElement(9, "header");
                    __builder2.AddAttribute(10, "class", "manual-toolbar");
                    __builder2.AddAttribute(11, "b-xls9rrqk0r");
                    __builder2.OpenElement(12, "div");
                    __builder2.AddAttribute(13, "class", "manual-heading");
                    __builder2.AddAttribute(14, "b-xls9rrqk0r");
                    __builder2.OpenElement(15, "span");
                    __builder2.AddAttribute(16, "class", "manual-symbol");
                    __builder2.AddAttribute(17, "b-xls9rrqk0r");
                    __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(18);
                    __builder2.AddComponentParameter(19, "Name", "book");
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(20, "\n                ");
                    __builder2.AddMarkupContent(21, "<div b-xls9rrqk0r><small b-xls9rrqk0r>DOCUMENTACIÓN</small>\n                    <h2 id=\"manual-reader-title\" b-xls9rrqk0r>ObleNo Desktop</h2>\n                    <p b-xls9rrqk0r>Acceso, navegación, visores, impuestos, SAT, DIOT, archivos y soporte.</p></div>");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(22, "\n            ");
                    __builder2.OpenElement(23, "div");
                    __builder2.AddAttribute(24, "class", "manual-actions");
                    __builder2.AddAttribute(25, "b-xls9rrqk0r");
                    __builder2.OpenElement(26, "a");
                    __builder2.AddAttribute(27, "class", "icon-button primary");
                    // The button opens the plain address without the viewer fragment, leaving
                    // display choices to the new tab.
                    __builder2.AddAttribute(28, "href", manualUrl);
                    __builder2.AddAttribute(29, "target", "_blank");
                    // With target _blank, noopener means the opened tab gets no window.opener
                    // reference back to this page.
                    __builder2.AddAttribute(30, "rel", "noopener");
                    __builder2.AddAttribute(31, "b-xls9rrqk0r");
                    __builder2.AddContent(32, "Abrir PDF");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(33, "\n        ");
                    __builder2.OpenElement(34, "div");
                    __builder2.AddAttribute(35, "class", "manual-reader");
                    __builder2.AddAttribute(36, "b-xls9rrqk0r");
                    __builder2.OpenElement(37, "iframe");
                    // Uses the fragment-carrying address so the embedded viewer opens fitted to
                    // width with its toolbar and navigation panes.
                    __builder2.AddAttribute(38, "src", ManualViewerUrl);
                    __builder2.AddAttribute(39, "title", "Manual de usuario ObleNo en formato PDF");
                    __builder2.AddAttribute(40, "b-xls9rrqk0r");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(41, "\n        ");
                    __builder2.OpenElement(42, "footer");
                    __builder2.AddAttribute(43, "class", "manual-footer");
                    __builder2.AddAttribute(44, "b-xls9rrqk0r");
                    __builder2.OpenElement(45, "span");
                    __builder2.AddAttribute(46, "b-xls9rrqk0r");
                    __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(47);
                    __builder2.AddComponentParameter(48, "Name", "info");
                    __builder2.CloseComponent();
                    __builder2.AddContent(49, "Documento actualizado desde el servidor de ObleNo");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(50, "\n            ");
                    // Relative link that adds origen=manual to the support route's query, so the
                    // support page can tell the visit came from here.
                    __builder2.AddMarkupContent(51, "<a href=\"soporte?origen=manual\" b-xls9rrqk0r>¿Necesitas ayuda adicional? Abrir Centro de soporte</a>");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
