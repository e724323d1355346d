/*
 * Drives the desktop access screen at "/acceso", where a user signs in, completes license
 * enrollment or a password reset, creates a demo, and can launch an application update after
 * signing in. On initialization an already authenticated session goes straight to the root route.
 * Otherwise the page prepares startup, takes a prepared access result or initializes access
 * itself, and loads a remembered password for the device account. The injected access service
 * holds the current stage and account, and the page holds the form models and visibility flags.
 * Passwords in the forms are cleared after each attempt and on disposal, and a remembered password
 * is stored through the credential store.
 */
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using ObleNo.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;

namespace ObleNo.UI.Pages;

[Route("/acceso")]
[Layout(typeof(AccessLayout))]
public partial class Login : WorkflowComponent
{
    [Inject]
    private IAccessCredentialStore CredentialStore { get; set; } = null!;

    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private DesktopStartupService Startup { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private DesktopSession Session { get; set; } = null!;

    [Inject]
    private DesktopAccessService Access { get; set; } = null!;

    private readonly Credentials credentials = new();
    private RegistrationInput registration = new();
    private bool focusPassword = true;
    private bool showUpdate;
    private bool showSupport;
    private bool launchingUpdate;
    private bool showLoginPassword;
    private bool showRegistrationPassword;
    private bool showRegistrationConfirmation;
    private string? updateError;
    private ElementReference passwordInput;

    /// <summary>
    /// A notice beginning with "La instancia no existe" (ignoring case) is replaced by demo
    /// guidance, and any other notice passes through unchanged. A null notice stays null because
    /// null is not equal to true.
    /// </summary>
    private string? DemoNotice =>
        Notice?.StartsWith("La instancia no existe", StringComparison.OrdinalIgnoreCase) == true
            ? "Este equipo no tiene una licencia vinculada. Crea una Demo por 7 días o selecciona ‘Ya tengo un usuario’ para vincular una licencia existente."
            : Notice;

    /// <summary>
    /// Enrollment gets the "conclude license" label, and every other stage gets the "save new
    /// password" label.
    /// </summary>
    private string RegistrationAction => Access.Stage == AccessStage.Enrollment
        ? "Concluir alta de licencia"
        : "Guardar nueva contraseña";

    protected override Task OnInitializedAsync()
    {
        // An authenticated session skips all startup and access work.
        if (Session.IsAuthenticated)
        {
            Navigation.NavigateTo("", replace: false);
            return Task.CompletedTask;
        }

        return RunAsync(async () =>
        {
            await Startup.PrepareAsync(Lifetime.Token);
            // A result prepared earlier by startup is consumed first, and access is initialized
            // again only when none is waiting.
            var result = Startup.TakePreparedResult()
                ?? await Access.InitializeAsync(Lifetime.Token);
            credentials.User = Access.Account;
            // A pending sign-out notice takes precedence over the initialization message.
            Notice = Access.TakeSignOutNotice() ?? result.Message;
            await LoadSavedAccessAsync();
            showSupport = Access.RequiresSupport;
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The focus request is honored once and only when the password field is visible and
        // relevant. The flag is cleared before focusing so later renders do not steal focus again.
        if (!focusPassword || Busy || showUpdate || showSupport || Access.Stage != AccessStage.Authentication) return;

        focusPassword = false;
        try
        {
            await passwordInput.FocusAsync(preventScroll: true);
        }
        catch (InvalidOperationException)
        {
            // The input can be replaced between queuing the focus request and the JavaScript runtime becoming ready.
        }
    }

    /// <summary>
    /// Clears the forms and reveal toggles, then repeats the startup sequence without startup
    /// preparation and asks for focus again.
    /// </summary>
    private Task Initialize() => RunAsync(async () =>
    {
        registration = new();
        credentials.Password = "";
        showLoginPassword = showRegistrationPassword = showRegistrationConfirmation = false;
        var result = await Access.InitializeAsync(Lifetime.Token);
        credentials.User = Access.Account;
        Notice = Access.TakeSignOutNotice() ?? result.Message;
        await LoadSavedAccessAsync();
        showSupport = Access.RequiresSupport;
        focusPassword = true;
    });

    private Task SignIn() => RunAsync(async () =>
    {
        // The trimmed account and the raw password are copied before the call because the finally
        // block wipes the password, and these copies are what get persisted.
        string account = credentials.User.Trim();
        string password = credentials.Password;
        try
        {
            showUpdate = false;
            updateError = null;
            var result = await Access.LoginAsync(credentials.User, credentials.Password, Lifetime.Token);
            Notice = result.Message;
            if (result.Success)
            {
                await PersistAccessPreferenceAsync(account, password, credentials.RememberPassword);
                // When an update is available, the update prompt replaces navigation, and
                // ContinueWithoutUpdate navigates later.
                showUpdate = Session.HasAvailableUpdate;
                if (!showUpdate) Navigation.NavigateTo("", replace: false);
            }
            else if (Access.HasDeviceAccount)
                credentials.User = Access.Account;
        }
        finally
        {
            // Runs on success, failure or exception alike. The support flag can only be switched
            // on here, never off, and focus is requested again only while still signed out.
            credentials.Password = "";
            showSupport |= Access.RequiresSupport;
            focusPassword = !Session.IsAuthenticated;
        }
    });

    private void OpenSupport() => showSupport = true;

    private void CloseSupport()
    {
        showSupport = false;
        // Focus is requested again only when the stage shows the password field.
        focusPassword = Access.Stage == AccessStage.Authentication;
    }

    private void ContinueWithoutUpdate()
    {
        showUpdate = false;
        Navigation.NavigateTo("", replace: false);
    }

    private async Task LaunchUpdate()
    {
        launchingUpdate = true;
        updateError = null;
        try
        {
            // The launcher is optional, so a missing registration shows an error instead of
            // throwing.
            if (Services.GetService(typeof(IApplicationUpdateLauncher)) is not IApplicationUpdateLauncher launcher)
            {
                updateError = "El componente de actualización no está disponible en esta instalación.";
                return;
            }

            var result = await launcher.LaunchAsync(Lifetime.Token);
            if (!result.Success) updateError = result.Message;
        }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested)
        {
            // Navigation disposed the page.
        }
        finally
        {
            // Resets the flag on every exit, including the early return and cancellation.
            launchingUpdate = false;
        }
    }

    /// <summary>
    /// Uses invariant culture, keeps up to 28 fractional digits and drops trailing zeros, so 2.50m
    /// gives "2.5" and 3.0m gives "3".
    /// </summary>
    private static string FormatVersion(decimal value) =>
        value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);

    private Task Recover() => RunAsync(async () =>
    {
        credentials.Password = "";
        // The remember choice survives because the registration object is replaced after the
        // request.
        bool rememberPassword = credentials.RememberPassword;
        var result = await Access.RequestRecoveryAsync(Lifetime.Token);
        registration = new RegistrationInput { RememberPassword = rememberPassword };
        Notice = result.Message;
    });

    private Task Save() => RunAsync(async () =>
    {
        // Copied before the finally block blanks these fields.
        string password = registration.Password;
        bool rememberPassword = registration.RememberPassword;
        try
        {
            var result = await Access.SaveRegistrationAsync(registration, Lifetime.Token);
            Notice = result.Message;
            // On failure the registration object is kept so the user can correct it, and only its
            // secret fields are blanked.
            if (!result.Success) return;
            // The account is read from the access service after the save, not from the form.
            string account = Access.Account;
            await PersistAccessPreferenceAsync(account, password, rememberPassword);
            // The finally block then blanks the fields of this new, empty object.
            registration = new();
            credentials.User = account;
            await LoadSavedAccessAsync();
            focusPassword = Access.Stage == AccessStage.Authentication;
        }
        finally
        {
            // Runs on the early return too, so the confirmation, token and password never outlive
            // the attempt.
            registration.Confirmation = registration.Token = registration.Password = "";
        }
    });

    private Task SaveDemo(RegistrationInput request)
    {
        // The demo form's request becomes the registration, and Save handles it.
        registration = request;
        return Save();
    }

    private void DismissDemo()
    {
        // Returns to linking an existing license, switches off the remembered password and asks
        // for focus again.
        Access.DismissDemo();
        registration = new();
        credentials.Password = "";
        credentials.RememberPassword = false;
        Notice = "Captura el usuario de tu licencia para vincular este equipo.";
        focusPassword = true;
    }

    private void GenerateRegistrationPassword()
    {
        // The suggestion is based on the enrollment user name, falling back to the account when
        // that name is blank. Both fields are revealed so the user sees the generated value.
        var password = DesktopPassword.GenerateSuggested(string.IsNullOrWhiteSpace(Access.Enrollment.UserName)
            ? Access.Account
            : Access.Enrollment.UserName);
        registration.Password = registration.Confirmation = password;
        showRegistrationPassword = showRegistrationConfirmation = true;
        Notice = "Contraseña segura generada y colocada en ambos campos.";
    }

    private void ToggleLoginPassword() => showLoginPassword = !showLoginPassword;
    private void ToggleRegistrationPassword() => showRegistrationPassword = !showRegistrationPassword;
    private void ToggleRegistrationConfirmation() => showRegistrationConfirmation = !showRegistrationConfirmation;

    private async Task LoadSavedAccessAsync()
    {
        // Resets first so every early return leaves an empty password with remember unchecked.
        credentials.RememberPassword = false;
        credentials.Password = "";
        if (!Access.HasDeviceAccount) return;
        var saved = await CredentialStore.LoadAsync(Access.DeviceId, Access.Account, Lifetime.Token);
        // A saved entry is used only when it is enabled and names the same account ignoring case;
        // for example "Ana" and "ANA" match.
        if (saved?.Enabled != true || !string.Equals(saved.Account, Access.Account,
                StringComparison.OrdinalIgnoreCase)) return;
        credentials.Password = saved.Password;
        credentials.RememberPassword = true;
    }

    private async Task PersistAccessPreferenceAsync(string account, string password, bool enabled)
    {
        try
        {
            // Failures are logged by exception type only and appended to any existing notice
            // instead of being rethrown, so the surrounding sign-in or save still completes.
            await CredentialStore.SaveAsync(Access.DeviceId, account, password, enabled, Lifetime.Token);
        }
        catch (Exception exception)
        {
            Logger.LogWarning("Access credential preference could not be saved: {Type}", exception.GetType().Name);
            Notice = string.IsNullOrWhiteSpace(Notice)
                ? "No se pudo guardar la contraseña en este equipo."
                : $"{Notice} No se pudo guardar la contraseña en este equipo.";
        }
    }

    private async Task RememberPreferenceChanged()
    {
        // Only unchecking the box with a non-empty user is stored immediately, as an empty,
        // disabled entry. Checking it waits for a successful sign-in.
        if (credentials.RememberPassword || string.IsNullOrWhiteSpace(credentials.User)) return;
        await PersistAccessPreferenceAsync(credentials.User, "", false);
    }

    public override void Dispose()
    {
        credentials.Password = "";
        registration = new();
        showLoginPassword = showRegistrationPassword = showRegistrationConfirmation = false;
        // Access state is reset after the local secrets are wiped and before base disposal.
        Access.Reset();
        base.Dispose();
    }

    /// <summary>
    /// Form model for the sign-in fields, kept as one instance for the page's whole lifetime.
    /// </summary>
    private sealed class Credentials
    {
        public bool RememberPassword { get; set; }
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
