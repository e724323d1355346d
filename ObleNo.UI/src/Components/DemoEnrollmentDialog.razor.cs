/*
 * A Blazor component that renders a modal form for requesting a Demo license, building its markup
 * by hand in BuildRenderTree. The form binds to a private RegistrationInput draft through
 * InputText and InputCheckbox. The phone number is kept twice: as plain digits on the draft and as
 * hyphenated text in the input. OnParametersSet discards the draft only when the snapshot's
 * Account changes. Submit hands a copy of the draft to the Requested callback and then wipes both
 * password fields. While Busy is true, fields and buttons are disabled, and Cancel and Submit
 * return without doing anything.
 */
using System.Linq.Expressions;
using ObleNo.Application.Access;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class DemoEnrollmentDialog : ComponentBase
{
    /// <summary>
    /// Account whose draft is currently held. OnParametersSet compares it ordinally with
    /// Value.Account to decide whether to start a fresh draft.
    /// </summary>
    private string? loadedAccount;
    private RegistrationInput draft = new();
    /// <summary>
    /// Hyphenated text echoed back into the phone input. draft.Phone holds only the digits, which
    /// are what gets submitted.
    /// </summary>
    private string phoneDisplay = "";
    private bool showPassword;
    private bool showConfirmation;

    [Parameter, EditorRequired] public LicenseEnrollmentSnapshot Value { get; set; } = LicenseEnrollmentSnapshot.Empty;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public string? Notice { get; set; }
    [Parameter] public EventCallback<RegistrationInput> Requested { get; set; }
    [Parameter] public EventCallback Cancelled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "demo-enrollment-layer");
        // Key presses anywhere in the layer go to HandleKey, which treats only Escape as a cancel.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        // Stopping keydown and click propagation here keeps these events from reaching handlers on
        // elements that contain the dialog.
        builder.AddEventStopPropagationAttribute(3, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(4, "onclick", true);

        // The backdrop is a real button, so clicking outside the dialog cancels through the same
        // Cancel path as Escape. It is disabled while Busy.
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "demo-enrollment-backdrop");
        builder.AddAttribute(8, "aria-label", "Cancelar licencia Demo");
        builder.AddAttribute(9, "disabled", Busy);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.CloseElement();

        builder.OpenElement(11, "section");
        builder.AddAttribute(12, "class", "demo-enrollment-dialog");
        builder.AddAttribute(13, "role", "dialog");
        builder.AddAttribute(14, "aria-modal", "true");
        builder.AddAttribute(15, "aria-labelledby", "demo-enrollment-title");
        builder.AddEventStopPropagationAttribute(16, "onclick", true);

        builder.OpenElement(17, "header");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "demo-enrollment-symbol");
        builder.OpenComponent<IconGlyph>(20);
        builder.AddComponentParameter(21, "Name", "users");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(22,
            "<div><small>ALTA DE LICENCIA</small>" +
            "<h2 id=\"demo-enrollment-title\">Solicitar licencia Demo</h2>" +
            "<p>Completa tus datos para crear una licencia de evaluación vinculada a este equipo.</p></div>");
        builder.OpenComponent<IconBadge>(23);
        builder.AddComponentParameter(24, "Tone", "warning");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(badge => badge.AddContent(26, "7 DÍAS")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "demo-enrollment-body");
        builder.OpenComponent<LicenseEnrollmentSummary>(29);
        builder.AddComponentParameter(30, "Value", Value);
        builder.CloseComponent();
        builder.OpenComponent<WorkflowFeedback>(31);
        builder.AddComponentParameter(32, "Error", Error);
        builder.AddComponentParameter(33, "Notice", Notice);
        builder.AddComponentParameter(34, "Busy", Busy);
        builder.CloseComponent();
        // OnSubmit, not OnValidSubmit, is used, so the form applies no validation gate of its own
        // and Submit runs on every submission. The ChildContent ignores the EditContext and
        // renders RenderFields.
        builder.OpenComponent<EditForm>(35);
        builder.AddComponentParameter(36, "Model", draft);
        builder.AddComponentParameter(37, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, Submit));
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment<EditContext>)(_ => RenderFields));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(39, "footer");
        // Despite its label, this button only raises Cancelled, like the backdrop and Escape.
        builder.OpenComponent<IconButton>(40);
        builder.AddComponentParameter(41, "Disabled", Busy);
        builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(43, "ChildContent", (RenderFragment)(content => content.AddContent(44, "Ya tengo un usuario")));
        builder.CloseComponent();
        builder.OpenComponent<IconButton>(45);
        builder.AddComponentParameter(46, "Variant", "primary");
        builder.AddComponentParameter(47, "Disabled", Busy);
        // This button sits outside the EditForm, so it calls Submit directly instead of submitting
        // the form.
        builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddComponentParameter(49, "ChildContent",
            (RenderFragment)(content => content.AddContent(50, Busy ? "Creando licencia…" : "Crear licencia Demo")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers in this fragment are local to it, because it is rendered as the EditForm's
    /// child content.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "disabled", Busy);
        builder.AddAttribute(2, "class", "demo-enrollment-fields");

        // Each field passes both a setter lambda and an expression for the same draft property.
        // InputText writes through the setter and uses the expression to identify the field in the
        // EditContext.
        AddTextField(builder, 3, "Nombre o razón social", draft.Name, value => draft.Name = value, () => draft.Name,
            new Dictionary<string, object> { ["maxlength"] = "300", ["autocomplete"] = "organization" });

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "demo-field-pair");
        // The maxlength and numeric inputmode are browser hints only; unlike the phone, the postal
        // code is not filtered to digits here.
        AddTextField(builder, 6, "Código postal", draft.PostalCode, value => draft.PostalCode = value, () => draft.PostalCode,
            new Dictionary<string, object> { ["maxlength"] = "5", ["inputmode"] = "numeric", ["autocomplete"] = "postal-code" });
        builder.OpenElement(7, "label");
        builder.AddAttribute(8, "class", "icon-field");
        builder.AddContent(9, "Teléfono");
        // A raw input with oninput is used here instead of InputText, so every keystroke runs
        // PhoneChanged and the value is reformatted immediately. The maxlength of 12 fits 10
        // digits plus two hyphens.
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "value", phoneDisplay);
        builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PhoneChanged));
        builder.AddAttribute(13, "maxlength", "12");
        builder.AddAttribute(14, "inputmode", "tel");
        builder.AddAttribute(15, "autocomplete", "tel");
        builder.AddAttribute(16, "placeholder", "55-5555-5555");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        AddTextField(builder, 17, "Correo principal", draft.Email, value => draft.Email = value, () => draft.Email,
            new Dictionary<string, object> { ["type"] = "email", ["maxlength"] = "150", ["autocomplete"] = "email" });
        AddTextField(builder, 18, "Correo alterno", draft.Email2, value => draft.Email2 = value, () => draft.Email2,
            new Dictionary<string, object> { ["type"] = "email", ["maxlength"] = "150" });

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "demo-field-pair");
        AddPasswordField(builder, 21, "Contraseña", draft.Password, value => draft.Password = value, () => draft.Password,
            showPassword, "Ocultar contraseña", "Mostrar contraseña", TogglePassword);
        AddPasswordField(builder, 22, "Confirmar contraseña", draft.Confirmation, value => draft.Confirmation = value, () => draft.Confirmation,
            showConfirmation, "Ocultar confirmación", "Mostrar confirmación", ToggleConfirmation);
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "password-tools");
        // This rule is shown to the user only; nothing in this component enforces it.
        builder.AddMarkupContent(25, "<small class=\"password-rule\">Mínimo 6 caracteres, mayúscula, minúscula, número y símbolo.</small>");
        builder.OpenComponent<IconButton>(26);
        builder.AddComponentParameter(27, "Variant", "quiet");
        builder.AddComponentParameter(28, "Disabled", Busy);
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GeneratePassword));
        builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content => content.AddContent(31, "Generar contraseña segura")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(32, "label");
        builder.AddAttribute(33, "class", "remember-password");
        builder.OpenComponent<InputCheckbox>(34);
        // The checkbox uses the same Value, ValueChanged and ValueExpression triple that
        // AddInputText builds for text fields.
        builder.AddComponentParameter(35, "Value", draft.RememberPassword);
        builder.AddComponentParameter(36, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => draft.RememberPassword = value));
        builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<bool>>)(() => draft.RememberPassword));
        builder.CloseComponent();
        builder.AddMarkupContent(38,
            "<span><strong>Guardar contraseña en este equipo</strong>" +
            "<small>Se almacena cifrada para tu usuario de Windows y puede deshabilitarse desde Acceso.</small></span>");
        builder.CloseElement();

        // The visible buttons sit outside the form, so this hidden submit button is what lets
        // pressing Enter in a field submit the EditForm through OnSubmit.
        builder.AddMarkupContent(39, "<button type=\"submit\" class=\"submit-proxy\" aria-hidden=\"true\" tabindex=\"-1\"></button>");
        builder.CloseElement();
    }

    /// <summary>
    /// The region isolates sequence numbers, so the inner 0 to 3 do not clash with the caller's
    /// numbering.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string label, string? value,
        Action<string?> assign, Expression<Func<string?>> expression, Dictionary<string, object> attributes)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "icon-field");
        builder.AddContent(2, label);
        AddInputText(builder, 3, value, assign, expression, attributes);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The visible flag switches the input between text and password types and swaps the toggle's
    /// label, tooltip, aria-pressed state and icon. The caller owns the flag and flips it through
    /// the toggle action.
    /// </summary>
    private void AddPasswordField(RenderTreeBuilder builder, int sequence, string label, string? value,
        Action<string?> assign, Expression<Func<string?>> expression, bool visible, string hideText, string showText, Action toggle)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "icon-field");
        builder.AddContent(2, label);
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "password-input-shell");
        // "new-password" autocomplete asks the browser to treat both boxes as a new password
        // rather than fill in a saved one.
        AddInputText(builder, 5, value, assign, expression, new Dictionary<string, object>
        {
            ["type"] = visible ? "text" : "password",
            ["maxlength"] = "100",
            ["autocomplete"] = "new-password"
        });
        builder.OpenElement(6, "button");
        // The toggle sits inside the form, so type "button" keeps a click from submitting it.
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "password-visibility");
        builder.AddAttribute(9, "title", visible ? hideText : showText);
        builder.AddAttribute(10, "aria-label", visible ? hideText : showText);
        builder.AddAttribute(11, "aria-pressed", visible ? "true" : "false");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.OpenComponent<IconGlyph>(13);
        builder.AddComponentParameter(14, "Name", visible ? "eye-off" : "eye");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Arbitrary HTML attributes are added before the component parameters. The ValueChanged
    /// callback is created against this component, so it re-renders after the draft property is
    /// assigned.
    /// </summary>
    private void AddInputText(RenderTreeBuilder builder, int sequence, string? value,
        Action<string?> assign, Expression<Func<string?>> expression, Dictionary<string, object> attributes)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputText>(0);
        builder.AddMultipleAttributes(1, attributes);
        builder.AddComponentParameter(2, "Value", value);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string?>(this, assign));
        builder.AddComponentParameter(4, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Parent re-renders that change only Busy, Error or Notice keep whatever the user typed. For
    /// example, if Value.Account changes from "A" to "B", every field, the phone display and both
    /// visibility toggles reset. The same Account, even with a new snapshot, leaves the draft
    /// alone.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (string.Equals(loadedAccount, Value.Account, StringComparison.Ordinal)) return;
        loadedAccount = Value.Account;
        draft = new RegistrationInput();
        phoneDisplay = "";
        showPassword = showConfirmation = false;
    }

    private async Task Submit()
    {
        // This guards against a submit from the footer button or the Enter key while the parent
        // reports work in progress.
        if (Busy) return;
        // The callback receives a separate object, so clearing the draft's passwords afterward
        // does not change what was submitted.
        var submitted = new RegistrationInput
        {
            Name = draft.Name,
            PostalCode = draft.PostalCode,
            Phone = draft.Phone,
            Email = draft.Email,
            Email2 = draft.Email2,
            Password = draft.Password,
            Confirmation = draft.Confirmation,
            RememberPassword = draft.RememberPassword
        };
        // The finally block wipes the password and confirmation even if the handler throws. The
        // other fields keep their values so the user can retry.
        try { await Requested.InvokeAsync(submitted); }
        finally { draft.Password = draft.Confirmation = ""; }
    }

    private void GeneratePassword()
    {
        // Both boxes get the same suggestion, built by DesktopPassword.GenerateSuggested from the
        // current name. Both are then revealed so the user can see what was generated.
        draft.Password = draft.Confirmation = DesktopPassword.GenerateSuggested(draft.Name);
        showPassword = showConfirmation = true;
    }

    private void TogglePassword() => showPassword = !showPassword;

    private void ToggleConfirmation() => showConfirmation = !showConfirmation;

    private void PhoneChanged(ChangeEventArgs e)
    {
        // Only the first 10 digits are kept and everything else is dropped. For example, "(55)
        // 1234 56789" yields "5512345678" and is shown as "55-1234-5678". "5512" is shown as
        // "55-12", and "55" stays "55".
        var digits = new string((e.Value?.ToString() ?? "").Where(char.IsDigit).Take(10).ToArray());
        draft.Phone = digits;
        phoneDisplay = digits.Length <= 2
            ? digits
            : digits.Length <= 6 ? $"{digits[..2]}-{digits[2..]}" : $"{digits[..2]}-{digits[2..6]}-{digits[6..]}";
    }

    /// <summary>
    /// While Busy, cancelling is ignored, so the dialog cannot be dismissed in the middle of a
    /// request.
    /// </summary>
    private Task Cancel() => Busy ? Task.CompletedTask : Cancelled.InvokeAsync();

    /// <summary>
    /// The comparison is ordinal and matches only the exact key name "Escape"; every other key is
    /// ignored.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) =>
        string.Equals(e.Key, "Escape", StringComparison.Ordinal) ? Cancel() : Task.CompletedTask;
}
