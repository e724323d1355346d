/*
 * Renders the landing workspace inside an IconPage. The page has a context strip showing the
 * selected taxpayer and the signed-in user, and a welcome card. For an authenticated session it
 * also shows a product overview with a four-step workflow rail, four capability cards and a
 * desktop footer. All changing content is read from the injected DesktopSession while rendering:
 * SelectedTaxpayer, IsAuthenticated and UserName. IsAuthenticated switches between two pieces that
 * never appear together: the login button inside the welcome card when false, and the overview
 * section when true. The page moves elsewhere only through plain relative links to contribuyentes
 * and acceso.
 */
using Microsoft.AspNetCore.Components;

#pragma warning disable 1591

namespace ObleNo.UI.Pages
{
    /// <summary>
    /// The empty route makes this component the one shown at the application root.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/")]
    public class Home : ComponentBase
    {
        /// <summary>
        /// Injection assigns this before the first render; default! only silences the nullable
        /// warning. Every render reads the session afresh, but nothing in this class subscribes to
        /// its changes, so a new taxpayer or login shows up only when the page renders again.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ObleNo.Application.Access.DesktopSession Session { get; set; } = default!;

        /// <summary>
        /// The integer in each builder call is a sequence number tied to that call's fixed place in
        /// this method. The renderer compares them between renders to match old and new output, so
        /// each position must keep its number. The distinct numbers inside the two if blocks let
        /// the renderer see those blocks as added or removed rather than as shifted content.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // IconPage receives Title and Description as parameters and the whole page body as its
            // ChildContent fragment; it is closed at the end of the method.
            __builder.OpenComponent<global::ObleNo.UI.Components.IconPage>(0);
            __builder.AddComponentParameter(1, "Title", "Tu espacio de trabajo");
            __builder.AddComponentParameter(2, "Description", "Todo comienza con una visión clara de tu información fiscal.");
                // This lambda runs whenever IconPage renders its child content, so Session is read
                // at that moment, not when BuildRenderTree starts.
                __builder.AddAttribute(3, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenElement(4, "div");
                    __builder2.AddAttribute(5, "class", "workspace-context");
                    // The same bare attribute is put on every element this page emits, so
                    // stylesheet rules scoped by that attribute match these elements only. Child
                    // components such as IconGlyph and IconBadge do not receive it from here.
                    __builder2.AddAttribute(6, "b-ttmsoeztlu");
                    __builder2.OpenElement(7, "span");
                    __builder2.AddAttribute(8, "class", "context-symbol");
                    __builder2.AddAttribute(9, "b-ttmsoeztlu");
                    __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(10);
                    __builder2.AddComponentParameter(11, "Name", "users");
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.OpenElement(12, "div");
                    __builder2.AddAttribute(13, "b-ttmsoeztlu");
                    // Fixed markup goes in as one raw chunk, with the scope attribute written
                    // inline because no builder call adds it.
                    __builder2.AddMarkupContent(14, "<span class=\"context-label\" b-ttmsoeztlu>CONTRIBUYENTE</span>");
                    __builder2.OpenElement(15, "strong");
                    __builder2.AddAttribute(16, "b-ttmsoeztlu");
                    // The null-conditional and coalesce cover two cases with the same fallback
                    // text: no selected taxpayer, or a selected taxpayer whose Name is null.
                    __builder2.AddContent(17, Session.SelectedTaxpayer?.Name ?? "Sin contribuyente seleccionado");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.OpenComponent<global::ObleNo.UI.Components.IconBadge>(18);
                    __builder2.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        // UserName appears only when IsAuthenticated is true; otherwise the badge
                        // reads "Sin sesión" even if UserName still holds a value.
                        __builder3.AddContent(20, Session.IsAuthenticated ? Session.UserName : "Sin sesión");
                    }
                    ));
                    __builder2.CloseComponent();
                    // Relative link to the contribuyentes route, which is where the Taxpayers page
                    // in this set is mounted.
                    __builder2.AddMarkupContent(21, "<a class=\"icon-button\" href=\"contribuyentes\" b-ttmsoeztlu>Seleccionar</a>");
                    __builder2.CloseElement();
                    // Whitespace text node kept between siblings so the spacing between the strip
                    // and the card matches the source layout.
                    __builder2.AddMarkupContent(22, "\n    ");
                    __builder2.OpenComponent<global::ObleNo.UI.Components.IconCard>(23);
                    // Class is handed to IconCard as a parameter rather than as an HTML attribute;
                    // where it ends up depends on IconCard.
                    __builder2.AddComponentParameter(24, "Class", "welcome-card");
                    __builder2.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenElement(26, "div");
                        __builder3.AddAttribute(27, "class", "welcome-copy");
                        __builder3.AddAttribute(28, "b-ttmsoeztlu");
                        __builder3.OpenComponent<global::ObleNo.UI.Components.IconBadge>(29);
                        __builder3.AddComponentParameter(30, "Tone", "accent");
                        __builder3.AddAttribute(31, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddContent(32, "BIENVENIDO A OBLENO");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(33, "<h2 b-ttmsoeztlu>La claridad que necesitas.<br b-ttmsoeztlu><span b-ttmsoeztlu>En tu escritorio.</span></h2>");
                        __builder3.AddMarkupContent(34, "<p b-ttmsoeztlu>Un espacio para tus comprobantes, consultas y reportes, con las herramientas de tu equipo siempre a tu alcance.</p>");
                        // Shown only without a session. This is the exact complement of the
                        // overview block below, so each render shows the login button or the
                        // overview, never both.
                        if (!Session.IsAuthenticated)
                        {
                            __builder3.AddMarkupContent(35, "<div class=\"access-note\" b-ttmsoeztlu><a class=\"icon-button primary\" href=\"acceso\" b-ttmsoeztlu>Iniciar sesión</a></div>");
                        }
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(36, "\n        ");
                        __builder3.OpenElement(37, "div");
                        __builder3.AddAttribute(38, "class", "welcome-art");
                        __builder3.AddAttribute(39, "b-ttmsoeztlu");
                        // Files under _content/ObleNo.UI are the static web assets of the
                        // ObleNo.UI library. The empty alt marks the image as decorative for
                        // screen readers.
                        __builder3.AddMarkupContent(40, "<img src=\"_content/ObleNo.UI/images/obleno-cloud.png\" alt b-ttmsoeztlu>");
                        __builder3.OpenElement(41, "span");
                        __builder3.AddAttribute(42, "class", "art-label");
                        __builder3.AddAttribute(43, "b-ttmsoeztlu");
                        __builder3.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(44);
                        __builder3.AddComponentParameter(45, "Name", "desktop");
                        __builder3.CloseComponent();
                        __builder3.AddContent(46, "ObleNo para Windows");
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    // The whole overview is added only for an authenticated session. Its sequence
                    // numbers stay reserved for this block, which lets the renderer add or drop it
                    // as a unit when IsAuthenticated changes.
                    if (Session.IsAuthenticated) {
                        __builder2.OpenElement(47, "section");
                        __builder2.AddAttribute(48, "class", "obleno-overview");
                        // aria-labelledby points at the overview-title id inside the heading
                        // markup below. Renaming either side removes the section's accessible
                        // name.
                        __builder2.AddAttribute(49, "aria-labelledby", "overview-title");
                        __builder2.AddAttribute(50, "b-ttmsoeztlu");
                        __builder2.AddMarkupContent(51, "<div class=\"overview-heading\" b-ttmsoeztlu><div b-ttmsoeztlu><span b-ttmsoeztlu>CONTROL FISCAL EN UN SOLO LUGAR</span><h2 id=\"overview-title\" b-ttmsoeztlu>Convierte tus CFDI en decisiones claras</h2><p b-ttmsoeztlu>Consulta, valida y analiza la información del contribuyente sin perder el contexto entre módulos.</p></div></div>\n            ");
                        // The rail is fixed text: the step numbers 01 to 04 are literals, not
                        // computed from any list.
                        __builder2.AddMarkupContent(52, "<div class=\"workflow-rail\" aria-label=\"Flujo de trabajo ObleNo\" b-ttmsoeztlu><div b-ttmsoeztlu><strong b-ttmsoeztlu>01</strong><span b-ttmsoeztlu>Descarga</span><small b-ttmsoeztlu>Portal SAT y WS SAT</small></div>\n                <div b-ttmsoeztlu><strong b-ttmsoeztlu>02</strong><span b-ttmsoeztlu>Organiza</span><small b-ttmsoeztlu>XML y comprobantes</small></div>\n                <div b-ttmsoeztlu><strong b-ttmsoeztlu>03</strong><span b-ttmsoeztlu>Valida</span><small b-ttmsoeztlu>Estatus y riesgos</small></div>\n                <div b-ttmsoeztlu><strong b-ttmsoeztlu>04</strong><span b-ttmsoeztlu>Analiza</span><small b-ttmsoeztlu>Visores y reportes</small></div></div>\n            ");
                        __builder2.OpenElement(53, "div");
                        __builder2.AddAttribute(54, "class", "capability-grid");
                        __builder2.AddAttribute(55, "b-ttmsoeztlu");
                        // The four article cards share one shape: an icon span holding an
                        // IconGlyph, then fixed markup. They differ only in modifier class, glyph
                        // name and text, so a new card must follow the same structure to pick up
                        // the capability-card styles.
                        __builder2.OpenElement(56, "article");
                        __builder2.AddAttribute(57, "class", "capability-card capability-viewers");
                        __builder2.AddAttribute(58, "b-ttmsoeztlu");
                        __builder2.OpenElement(59, "span");
                        __builder2.AddAttribute(60, "class", "capability-icon");
                        __builder2.AddAttribute(61, "b-ttmsoeztlu");
                        __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(62);
                        __builder2.AddComponentParameter(63, "Name", "chart");
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(64, "<div b-ttmsoeztlu><small b-ttmsoeztlu>VISIÓN OPERATIVA</small><h3 b-ttmsoeztlu>Visores CFDI</h3><p b-ttmsoeztlu>Ingresos, egresos, pagos, nómina, estatus, duplicados y EFOS con detalle documental.</p></div>");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(65, "\n                ");
                        __builder2.OpenElement(66, "article");
                        __builder2.AddAttribute(67, "class", "capability-card capability-taxes");
                        __builder2.AddAttribute(68, "b-ttmsoeztlu");
                        __builder2.OpenElement(69, "span");
                        __builder2.AddAttribute(70, "class", "capability-icon");
                        __builder2.AddAttribute(71, "b-ttmsoeztlu");
                        __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(72);
                        __builder2.AddComponentParameter(73, "Name", "layers");
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(74, "<div b-ttmsoeztlu><small b-ttmsoeztlu>INTEGRACIÓN FISCAL</small><h3 b-ttmsoeztlu>Impuestos y declaraciones</h3><p b-ttmsoeztlu>Traslados, retenciones, DIOT, PPD, documentos relacionados y comprobantes no conformes.</p></div>");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(75, "\n                ");
                        __builder2.OpenElement(76, "article");
                        __builder2.AddAttribute(77, "class", "capability-card capability-sat");
                        __builder2.AddAttribute(78, "b-ttmsoeztlu");
                        __builder2.OpenElement(79, "span");
                        __builder2.AddAttribute(80, "class", "capability-icon");
                        __builder2.AddAttribute(81, "b-ttmsoeztlu");
                        __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(82);
                        __builder2.AddComponentParameter(83, "Name", "cloud");
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(84, "<div b-ttmsoeztlu><small b-ttmsoeztlu>OPERACIÓN SAT</small><h3 b-ttmsoeztlu>Descarga y automatización</h3><p b-ttmsoeztlu>Recupera CFDI desde el portal o servicios web y mantén actualizada tu información.</p></div>");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(85, "\n                ");
                        __builder2.OpenElement(86, "article");
                        __builder2.AddAttribute(87, "class", "capability-card capability-explorer");
                        __builder2.AddAttribute(88, "b-ttmsoeztlu");
                        __builder2.OpenElement(89, "span");
                        __builder2.AddAttribute(90, "class", "capability-icon");
                        __builder2.AddAttribute(91, "b-ttmsoeztlu");
                        __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(92);
                        __builder2.AddComponentParameter(93, "Name", "search");
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(94, "<div b-ttmsoeztlu><small b-ttmsoeztlu>TRAZABILIDAD</small><h3 b-ttmsoeztlu>Explorador CFDI</h3><p b-ttmsoeztlu>Localiza por UUID o RFC y abre el detalle fiscal, XML y PDF desde un mismo resultado.</p></div>");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(95, "\n            ");
                        // The footer repeats the desktop glyph used in the welcome art label and
                        // closes the overview section.
                        __builder2.OpenElement(96, "div");
                        __builder2.AddAttribute(97, "class", "overview-footer");
                        __builder2.AddAttribute(98, "b-ttmsoeztlu");
                        __builder2.OpenElement(99, "div");
                        __builder2.AddAttribute(100, "b-ttmsoeztlu");
                        __builder2.OpenComponent<global::ObleNo.UI.Components.IconGlyph>(101);
                        __builder2.AddComponentParameter(102, "Name", "desktop");
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(103, "<span b-ttmsoeztlu><strong b-ttmsoeztlu>Experiencia de escritorio</strong><small b-ttmsoeztlu>Archivos locales, certificados, reportes y herramientas Windows integradas.</small></span>");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
            }
            ));
            // Closes the IconPage opened at the start; every Open call above is matched by a Close
            // in reverse order.
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
