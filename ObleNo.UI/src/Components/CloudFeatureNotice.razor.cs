/*
 * Shows an upgrade notice in place of a feature that needs a Cloud license. Inside an IconPage it
 * renders a hero with the feature's description, a path from the current license to the required
 * one, a list of benefits and a request button. The current license comes from the injected
 * session. The button sends the user to the support page with query values naming the feature's
 * route and the kind of request.
 */
using System;
using ObleNo.Application.Access;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class CloudFeatureNotice : ComponentBase
{
    /// <summary>
    /// The default instance keeps Feature non-null if a caller omits it.
    /// </summary>
    [Parameter, EditorRequired] public CloudFeature Feature { get; set; } = new("", "ObleNo Cloud", "");
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;

    /// <summary>
    /// Falls back to a placeholder when the session has no license type, so the license path never
    /// shows an empty label.
    /// </summary>
    private string CurrentLicense =>
        string.IsNullOrWhiteSpace(Session.LicenseType)
            ? "Sin identificar"
            : Session.LicenseType;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The feature's title heads the page, and the upgrade markup is passed as the page's child
        // content.
        builder.OpenComponent<IconPage>(0);
        builder.AddComponentParameter(1, "Title", Feature.Title);
        builder.AddComponentParameter(2, "Description", "Esta función está disponible con ObleNo Cloud.");
        // The method group becomes a RenderFragment that runs when IconPage renders its child
        // content, so it reads Feature and the session license at that time.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildUpgradeContent);
        builder.CloseComponent();
    }

    private void BuildUpgradeContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cloud-upgrade");
        builder.AddAttribute(2, "aria-labelledby", "cloud-upgrade-title");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cloud-upgrade-hero");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "cloud-upgrade-symbol");
        builder.OpenComponent<IconGlyph>(7);
        builder.AddComponentParameter(8, "Name", "cloud");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddMarkupContent(10, "<p class=\"cloud-upgrade-eyebrow\">BENEFICIO OBLENO CLOUD</p>");
        builder.AddMarkupContent(11, "<h2 id=\"cloud-upgrade-title\">Convierte más procesos fiscales en información accionable</h2>");
        builder.OpenElement(12, "p");
        // The description is caller data, so it is added as encoded text, while the fixed headings
        // around it are inserted as raw markup.
        builder.AddContent(13, Feature.Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "cloud-license-path");
        builder.OpenElement(16, "div");
        builder.AddMarkupContent(17, "<small>LICENCIA ACTUAL</small>");
        builder.OpenElement(18, "strong");
        builder.AddContent(19, CurrentLicense);
        builder.CloseElement();
        builder.CloseElement();
        // The arrow is decorative and hidden from screen readers. The required license is always
        // shown as Cloud.
        builder.AddMarkupContent(20, "<span aria-hidden=\"true\">→</span>");
        builder.AddMarkupContent(21, "<div data-cloud=\"true\"><small>LICENCIA REQUERIDA</small><strong>Cloud</strong></div>");
        builder.CloseElement();

        builder.OpenElement(22, "ul");
        builder.AddAttribute(23, "class", "cloud-benefits");
        // BuildBenefit reuses sequence numbers 0–6 on every call, so each benefit sits in its own
        // region.
        builder.OpenRegion(24);
        BuildBenefit(builder, "Visores avanzados", "Consulta integraciones, impuestos, riesgos y evidencia fiscal desde un mismo flujo.");
        builder.CloseRegion();
        builder.OpenRegion(25);
        BuildBenefit(builder, "Automatización", "Reduce tareas manuales mediante herramientas de descarga, lectura y seguimiento.");
        builder.CloseRegion();
        builder.OpenRegion(26);
        BuildBenefit(builder, "Acceso completo", "Cloud habilita las funciones actuales y las nuevas capacidades que se incorporen a ObleNo.");
        builder.CloseRegion();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "cloud-upgrade-actions");
        builder.AddMarkupContent(29, "<div><strong>¿Quieres habilitar esta función?</strong><p>Solicita la actualización de tu licencia; el visor de Soporte incluirá el módulo de origen.</p></div>");
        builder.OpenComponent<IconButton>(30);
        builder.AddComponentParameter(31, "Variant", "primary");
        builder.AddComponentParameter(32, "Icon", "support");
        // Binds the click to RequestUpgrade; the handler takes no argument, so the mouse event
        // data is ignored.
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestUpgrade));
        // The button label is an inline fragment with its own sequence numbering.
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Solicitar actualización")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each benefit is a list item with a check glyph, followed by a bold title and its text inside
    /// one span.
    /// </summary>
    private static void BuildBenefit(RenderTreeBuilder builder, string title, string text)
    {
        builder.OpenElement(0, "li");
        builder.OpenComponent<IconGlyph>(1);
        builder.AddComponentParameter(2, "Name", "check");
        builder.CloseComponent();
        builder.OpenElement(3, "span");
        builder.OpenElement(4, "strong");
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both values are percent-escaped, so a route containing '/', '&amp;' or '?' stays a single
    /// query value; for example, "riesgos/cfdi" becomes "riesgos%2Fcfdi". The relative path
    /// resolves against the app's base URI.
    /// </summary>
    private void RequestUpgrade() =>
        Navigation.NavigateTo(
            "soporte?origen=" + Uri.EscapeDataString(Feature.Route) +
            "&solicitud=" + Uri.EscapeDataString("Actualización de licencia"));
}
