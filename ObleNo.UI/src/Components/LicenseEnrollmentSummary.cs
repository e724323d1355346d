/*
 * Renders the license enrollment summary card and switches its whole layout on
 * Value.ExistingLicense. When it is true, the card shows the account details list and a fixed
 * three-step progress list; when false, it shows the demo terms block. BuildRenderTree writes the
 * render tree by hand. AddTextElement and AddDataItem wrap each element in a region, so their
 * internal sequence numbers can restart at zero without clashing with the caller's. Text and
 * FormatDate replace blank strings and unset dates with Spanish placeholder wording. The component
 * keeps no state beyond the Value parameter.
 */
using System;
using System.Globalization;
using ObleNo.Application.Access;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class LicenseEnrollmentSummary : ComponentBase
{
    /// <summary>
    /// Passed explicitly to FormatDate so the MMMM month name comes out in Spanish whatever the
    /// server's current culture is.
    /// </summary>
    private static readonly CultureInfo MexicanCulture = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// The step states are hard-coded: steps 1 and 2 are always complete and step 3 is always
    /// current, whatever Value contains.
    /// </summary>
    private const string StepsMarkup =
        "<ol class=\"enrollment-steps\" aria-label=\"Progreso del alta\">" +
        "<li data-state=\"complete\"><span>1</span><strong>Equipo validado</strong></li>\n" +
        "<li data-state=\"complete\"><span>2</span><strong>Licencia encontrada</strong></li>\n" +
        "<li data-state=\"current\"><span>3</span><strong>Concluir alta</strong></li></ol>";

    private const string DemoTermsMarkup =
        "<div class=\"demo-terms\">" +
        "<span><strong>7 días</strong> de vigencia</span>\n" +
        "<span><strong>1 RFC</strong> para evaluación</span>\n" +
        "<span><strong>Sin sustituir</strong> una licencia contratada</span></div>";

    /// <summary>
    /// Starts as LicenseEnrollmentSnapshot.Empty rather than null, so BuildRenderTree has a
    /// snapshot to read before the parent sets one.
    /// </summary>
    [Parameter, EditorRequired] public LicenseEnrollmentSnapshot Value { get; set; } = LicenseEnrollmentSnapshot.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var existing = Value.ExistingLicense;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "enrollment-summary");
        // The same flag drives the icon, the three header texts and the body branch below, so all
        // of them switch together.
        builder.AddAttribute(2, "data-mode", existing ? "activation" : "demo");

        builder.OpenElement(3, "header");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "enrollment-symbol");
        builder.OpenComponent<IconGlyph>(6);
        builder.AddComponentParameter(7, "Name", existing ? "shield" : "info");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(8, "div");
        AddTextElement(builder, 9, "small", existing ? "LICENCIA LOCALIZADA" : "LICENCIA NO LOCALIZADA");
        AddTextElement(builder, 10, "h3", existing ? "Concluye la vinculación de este equipo" : "Puedes solicitar una licencia Demo");
        AddTextElement(builder, 11, "p", existing ? "La licencia existe en ObleNo. Define una contraseña para asociar esta instalación." : "No encontramos una licencia comercial con ese usuario. La Demo es una cuenta independiente y temporal.");
        builder.CloseElement();
        builder.CloseElement();

        // The two branches use different sequence numbers (12–19 against 20), so the diff does not
        // try to reuse elements from one branch for the other when the flag flips.
        if (existing)
        {
            builder.OpenElement(12, "dl");
            builder.AddAttribute(13, "class", "enrollment-data");
            AddDataItem(builder, 14, "Usuario instancia", Text(Value.Account));
            AddDataItem(builder, 15, "Tipo de licencia", Text(Value.LicenseType), valueClass: "accent");
            AddDataItem(builder, 16, "Nombre del usuario", Text(Value.UserName));
            AddDataItem(builder, 17, "Correo registrado", Text(Value.Email));
            // Only this item gets itemClass "wide"; the license type is the only value that gets
            // the "accent" class.
            AddDataItem(builder, 18, "Vigencia", FormatDate(Value.ValidUntil), itemClass: "wide");
            builder.CloseElement();
            builder.AddMarkupContent(19, StepsMarkup);
        }
        else
        {
            builder.AddMarkupContent(20, DemoTermsMarkup);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region takes the caller's sequence number as its identity and gives the helper its own
    /// numbering, so the 0 and 1 inside it never collide with the caller's numbers.
    /// </summary>
    private static void AddTextElement(RenderTreeBuilder builder, int sequence, string tag, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, tag);
        builder.AddContent(1, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddDataItem(RenderTreeBuilder builder, int sequence, string term, string value, string? itemClass = null, string? valueClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        // When itemClass or valueClass is null, Blazor leaves the class attribute out instead of
        // writing an empty one.
        builder.AddAttribute(1, "class", itemClass);
        builder.OpenElement(2, "dt");
        builder.AddContent(3, term);
        builder.CloseElement();
        builder.OpenElement(4, "dd");
        builder.AddAttribute(5, "class", valueClass);
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Whitespace-only values count as missing, just like null or empty ones.
    /// </summary>
    private static string Text(string value) => string.IsNullOrWhiteSpace(value) ? "No disponible" : value;
    /// <summary>
    /// Only an exact default(DateTime) gets the placeholder. Any other value prints a two-digit
    /// day, the full Spanish month name and a four-digit year.
    /// </summary>
    private static string FormatDate(DateTime value) => value == default ? "Definida por la licencia" : value.ToString("dd MMMM yyyy", MexicanCulture);
}
