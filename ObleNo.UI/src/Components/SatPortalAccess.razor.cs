using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// Expone el acceso directo al portal del SAT, desacoplado de la página principal.
/// </summary>
public class SatPortalAccess : ComponentBase
{
    /// <summary>
    /// Holds the code the user types, separate from the Captcha parameter, which holds the image.
    /// It is cleared only after a password login finishes.
    /// </summary>
    private string captcha = string.Empty;

    /// <summary>
    /// Imagen del captcha proporcionada por el SAT.
    /// </summary>
    [Parameter] public string Captcha { get; set; } = string.Empty;

    /// <summary>
    /// Indica que hay una operación en curso y los controles deben deshabilitarse.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>
    /// Indica que se está intentando el acceso automático con e.firma.
    /// </summary>
    [Parameter] public bool CertificateAttempting { get; set; }

    /// <summary>
    /// Inicia la operación solicitada por el usuario usando el contrato explícito entre componentes.
    /// </summary>
    [Parameter] public EventCallback<string> LoginWithPassword { get; set; }

    /// <summary>
    /// Inicia la operación solicitada por el usuario usando el contrato explícito entre componentes.
    /// </summary>
    [Parameter] public EventCallback LoginWithCertificate { get; set; }

    /// <summary>
    /// Actualiza la información visible que depende del estado actual.
    /// </summary>
    [Parameter] public EventCallback RefreshCaptcha { get; set; }

    /// <summary>
    /// Construye la tarjeta de acceso con el captcha y las opciones de inicio de sesión.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals that must stay unique and unchanged across renders
        // so Blazor can diff the tree. Branches that are mutually exclusive still use distinct
        // numbers.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "sat-access-card");

        builder.OpenElement(2, "header");
        builder.AddMarkupContent(3, "<div><span>CONEXIÓN SEGURA</span><h2>Acceso al portal del SAT</h2><p>Las credenciales permanecen en la aplicación local y sólo se envían al portal oficial.</p></div>");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "sat-access-status");
        builder.AddContent(6, CertificateAttempting ? "Validando e.firma" : "Esperando acceso");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sat-access-body");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sat-captcha");
        builder.OpenElement(11, "span");
        builder.AddContent(12, CertificateAttempting ? "Acceso automático" : "Código de seguridad");
        builder.CloseElement();
        // The certificate attempt takes precedence over the image. While it runs, the captcha is
        // replaced by a loader and the refresh button is hidden. An empty Captcha string shows the
        // "Cargando captcha…" loader instead.
        if (CertificateAttempting)
        {
            builder.OpenComponent<IconLoader>(13);
            builder.AddComponentParameter(14, "Label", "Ingresando con e.firma…");
            builder.CloseComponent();
        }
        else if (Captcha.Length > 0)
        {
            builder.OpenElement(15, "img");
            // Captcha is placed directly in src, so the parent must pass something an img can
            // load, such as a URL or data URI.
            builder.AddAttribute(16, "src", Captcha);
            builder.AddAttribute(17, "alt", "Captcha proporcionado por el SAT");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<IconLoader>(18);
            builder.AddComponentParameter(19, "Label", "Cargando captcha…");
            builder.CloseComponent();
        }
        if (!CertificateAttempting)
        {
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "disabled", Busy);
            // Refresh only forwards to the parent. Clearing or replacing the image is up to
            // whoever sets Captcha.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddContent(24, "Actualizar imagen");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "sat-access-options");

        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "icon-field");
        builder.AddContent(29, "Captcha");
        builder.OpenElement(30, "input");
        // Binding value to the field means each rerender writes the stored, upper-cased text back
        // into the input.
        builder.AddAttribute(31, "value", captcha);
        builder.AddAttribute(32, "disabled", Busy);
        // The browser limits typing to 10 characters. The handler itself does not trim longer
        // values.
        builder.AddAttribute(33, "maxlength", "10");
        builder.AddAttribute(34, "autocomplete", "off");
        builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Input is upper-cased invariantly on every keystroke. A null event value becomes
            // empty, which keeps the Length checks below from failing.
            captcha = e.Value?.ToString()?.ToUpperInvariant() ?? string.Empty;
        }));
        builder.AddAttribute(36, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.AddAttribute(37, "placeholder", "Captura el código");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<IconButton>(38);
        builder.AddComponentParameter(39, "Variant", "primary");
        // This is the same guard HandleKey applies to Enter, so the button and the keyboard reject
        // an empty code or a busy state in the same way.
        builder.AddComponentParameter(40, "Disabled", Busy || captcha.Length == 0);
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PasswordLogin));
        // ChildContent is passed as a RenderFragment attribute because there is no markup child
        // syntax in a hand-written render tree.
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(43, "Ingresar con contraseña")));
        builder.CloseComponent();

        builder.AddMarkupContent(44, "<div class=\"sat-access-divider\"><span>o</span></div>");

        builder.OpenComponent<IconButton>(45);
        // The certificate login ignores the captcha and is blocked only by Busy.
        builder.AddComponentParameter(46, "Disabled", Busy);
        builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CertificateLogin));
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(content => content.AddContent(49, "Ingresar con e.firma")));
        builder.CloseComponent();

        builder.AddMarkupContent(50, "<small>La e.firma configurada para el contribuyente se carga directamente en la sesión local de Edge.</small>");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resuelve el inicio de sesión con contraseña con la información disponible en este momento.
    /// </summary>
    private async Task PasswordLogin()
    {
        // The code is cleared after the callback completes. If the parent's handler throws, the
        // typed code stays in the field.
        await LoginWithPassword.InvokeAsync(captcha);
        captcha = string.Empty;
    }

    /// <summary>
    /// Resuelve el inicio de sesión con la e.firma configurada.
    /// </summary>
    private Task CertificateLogin() => LoginWithCertificate.InvokeAsync();

    /// <summary>
    /// Actualiza la información visible que depende del estado actual.
    /// </summary>
    private Task Refresh() => RefreshCaptcha.InvokeAsync();

    /// <summary>
    /// Resuelve el evento recibido desde la interfaz y traduce su intención en una acción concreta.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e.Key == "Enter" && !Busy && captcha.Length > 0 ? PasswordLogin() : Task.CompletedTask;
}
