/*
 * Runs the desktop sign-in flow for one device. It identifies the machine, asks the user API
 * whether a licensed account is bound to it, and moves a stage machine through Login, Demo,
 * Activate and RecoveryToken. The candidate account record is kept in pending between calls, and
 * login, recovery and registration all read and replace it. A successful login hands the account
 * to the shared DesktopSession. Logout clears that session before notifying the API, and
 * overlapping logouts join one in-flight task that InitializeAsync also waits on.
 */
using System.Net.Mail;
using CalnoTia.Objetos.Licencias;
using ObleNo.Contracts;

namespace ObleNo.Application.Access;

public sealed class DesktopAccessService(
    IUsuarioApiClient api,
    IHardwareInfoService hardware,
    DesktopSession session)
{
    IUsuarioApiClient apiClient=api;
    IHardwareInfoService hardwareInfo=hardware;
    DesktopSession desktopSession=session;
    /// <summary>
    /// Account record under consideration. It is null before initialization and after Reset, a
    /// successful login or DismissDemo.
    /// </summary>
    oInstancia? pending;
    /// <summary>
    /// Desktop identity from the hardware service. Empty means InitializeAsync has not run yet, and
    /// LoginAsync and RequestRecoveryAsync check this to initialize on demand.
    /// </summary>
    string device="";
    /// <summary>
    /// Completes when the latest logout finishes. It starts completed so the first initialize or
    /// logout does not wait.
    /// </summary>
    Task signingOut=Task.CompletedTask;
    string? signOutNotice;
    /// <summary>
    /// Returns the notice left by a logout whose API call failed and clears it, so each notice is
    /// handed out only once.
    /// </summary>
    public string? TakeSignOutNotice()
    {
        var value=signOutNotice;
        signOutNotice=null;
        return value;
    }
    public AccessStage Stage{get;private set;}=AccessStage.Login;
    public string Account=>pending?.UsuarioInstanciaMAC?.UsuarioInstancia??"";
    public string DeviceId=>device;
    /// <summary>
    /// True only in Login stage when the pending record has a positive account ID, meaning the
    /// device resolved to a bound account.
    /// </summary>
    public bool HasDeviceAccount=>pending?.UsuarioInstanciaMAC?.ID>0&&Stage==AccessStage.Login;
    public LicenseEnrollmentSnapshot Enrollment{get;private set;}=LicenseEnrollmentSnapshot.Empty;
    /// <summary>
    /// Name and email fall back to the owner's values when the account's are blank. Every string is
    /// trimmed, and null becomes empty.
    /// </summary>
    public AccessSupportContext SupportContext
    {
        get
        {
            var account=pending?.UsuarioInstanciaMAC??new();
            var owner=pending?.Us??new();
            return new(
                device,
                account.UsuarioInstancia?.Trim()??"",
                string.IsNullOrWhiteSpace(account.UsuarioNombre)?(owner.NombreRazonSocial?.Trim()??""):account.UsuarioNombre.Trim(),
                string.IsNullOrWhiteSpace(account.Correo)?(owner.Correo?.Trim()??""):account.Correo.Trim(),
                owner.TipoLicencia?.Trim()??"",
                account.EstatusID,
                account.FechaTermino,
                LicenseIssue(account));
        }
    }
    public bool RequiresSupport=>SupportContext.RequiresAttention;
    public async Task<AccessResult> InitializeAsync(CancellationToken ct)
    {
        // Waiting here keeps a running logout's Clear and Reset from wiping the state this call is
        // about to set.
        await signingOut.WaitAsync(ct);
        Reset();
        device=await hardwareInfo.GetDesktopIdentityAsync(ct);
        var identity=await apiClient.ValidateDeviceAsync(new("",device),ct);
        // A reply counts as a bound account only if Exito is nonzero and the account ID is
        // positive. Otherwise pending stays null from Reset.
        if(identity.Exito!=0&&identity.Dato?.UsuarioInstanciaMAC?.ID>0)pending=identity.Dato;
        if(pending==null)
        {
            // With no bound account, a blank record carrying this device's identity is prepared
            // for a Demo registration, and Enrollment describes a 7-day demo.
            pending=new();
            pending.UsuarioInstanciaMAC.MAC=device;
            Stage=AccessStage.Demo;
            Enrollment=new(false,"","","Demo por 7 días","",default);
            return new(false,"Este equipo no tiene un usuario vinculado. Puedes crear una licencia Demo o cancelar para validar un usuario existente.");
        }
        // A bound account whose status or end date fails LicenseIssue returns the support reason.
        // Otherwise the caller asks for the password.
        return RequiresSupport?new(false,SupportContext.Reason):new(true,"Ingresa tu contraseña para continuar.");
    }
    public async Task<AccessResult> LoginAsync(string user,string password,CancellationToken ct)
    {
        // The revision is captured before any await. If the session's Revision changes while the
        // checks run, the login is cancelled instead of starting a session.
        var revision=desktopSession.Revision;
        if(device.Length==0)await InitializeAsync(ct);
        var request=new DeviceRequest(user,device);
        var identity=await apiClient.ValidateDeviceAsync(request,ct);
        // If user plus device does not resolve to a bound account, the user lookup picks the next
        // stage. Exito 1 moves to Activate with enrollment details from the found record; any
        // other result moves to Demo, prefilled with the typed user.
        if(identity.Exito==0||!(identity.Dato?.UsuarioInstanciaMAC?.ID>0))
        {
            if(string.IsNullOrWhiteSpace(user))throw new WorkflowException("Necesitas capturar tu usuario.");
            var exists=await apiClient.ValidateUserAsync(request,ct);
            pending=exists.Dato??new();
            pending.UsuarioInstanciaMAC??=new();
            pending.UsuarioInstanciaMAC.MAC=device;
            Stage=exists.Exito==1?AccessStage.Activate:AccessStage.Demo;
            Enrollment=Stage==AccessStage.Activate?ToEnrollment(pending):new(false,user.Trim(),"","Demo por 7 días","",default);
            return new(false,exists.Mensaje);
        }
        pending=identity.Dato;
        var account=pending.UsuarioInstanciaMAC;
        if(string.IsNullOrEmpty(account.UsuarioInstancia))throw new WorkflowException("Necesitas capturar tu usuario.");
        var issue=LicenseIssue(account);
        if(!string.IsNullOrWhiteSpace(issue))throw new WorkflowException(issue);
        if(string.IsNullOrWhiteSpace(password)||password=="Ingresa Contraseña")throw new WorkflowException("Necesitas capturar tu contraseña.");
        // Verification runs on the thread pool because PBKDF2 with 100,000 iterations is slow.
        if(!await Task.Run(()=>DesktopPassword.Verify(password.Trim(),account.Contraseña),ct))throw new WorkflowException("Usuario y/o contraseña incorrecta, valida nuevamente.");
        ct.ThrowIfCancellationRequested();
        if(desktopSession.Revision!=revision)throw new OperationCanceledException(ct);
        // The display name falls back to the login name when UsuarioNombre is blank. A null
        // taxpayer list becomes an empty array.
        desktopSession.Start(
            account.UsuarioInstancia,
            string.IsNullOrWhiteSpace(account.UsuarioNombre)?account.UsuarioInstancia:account.UsuarioNombre,
            device,
            account.FechaTermino,
            (pending.lstUsuarioContribuyente??new()).Select(x=>new Taxpayer(x.ID,x.RFC,x.RazonSocial)).ToArray(),
            pending);
        // Reset after Start drops the pending record, so this service keeps nothing once the
        // session owns it.
        Reset();
        return new(true,"Acceso concedido.");
    }
    public async Task<AccessResult> RequestRecoveryAsync(CancellationToken ct)
    {
        if(device.Length==0)await InitializeAsync(ct);
        // Uses the current Account, which is empty when nothing is pending, together with the
        // device. Recovery needs a bound account.
        var identity=await apiClient.ValidateDeviceAsync(new(Account,device),ct);
        if(identity.Exito==0||!(identity.Dato?.UsuarioInstanciaMAC?.ID>0))
            throw new WorkflowException("No puedes recuperar contraseña porque no existe una cuenta para este equipo.");

        var reply=await apiClient.RequestRecoveryAsync(identity.Dato!,ct);
        if(reply.Exito!=1)return new(false,reply.Mensaje);

        // The account is re-read after the request so pending matches the server state, including
        // the Token field that SaveRegistrationAsync compares in RecoveryToken stage.
        var updated=await apiClient.ValidateDeviceAsync(new(Account,device),ct);
        if(updated.Exito==0||!(updated.Dato?.UsuarioInstanciaMAC?.ID>0))
            throw new WorkflowException("No se pudo validar la cuenta. Intenta recuperar la contraseña nuevamente.");
        pending=updated.Dato;
        Stage=AccessStage.RecoveryToken;
        return new(true,reply.Mensaje);
    }
    public async Task<AccessResult> SaveRegistrationAsync(RegistrationInput input,CancellationToken ct)
    {
        // Every stage except Login needs a pending record. In RecoveryToken stage the token is
        // checked before the password rules.
        if(pending==null||Stage==AccessStage.Login)
            throw new WorkflowException("Valida tu usuario antes de continuar.");
        if(Stage==AccessStage.RecoveryToken&&(string.IsNullOrWhiteSpace(input.Token)||pending.UsuarioInstanciaMAC.Token!=input.Token.Trim()))
            throw new WorkflowException("Token incorrecto, ingresa el token que recibiste.");
        DesktopPassword.ValidateNew(input.Password,input.Confirmation);
        // Demo stage fills a fixed single-license demo owner and the account from the validated
        // form. ValidateDemo may rewrite input.Phone to digits only before it is copied.
        if(Stage==AccessStage.Demo)
        {
            ValidateDemo(input);
            pending.Us??=new();
            pending.Us.Usuario="DEMO";
            pending.Us.RFC="XAXX010101000";
            pending.Us.TipoLicencia="Demo";
            pending.Us.LimiteRFCs=1;
            pending.Us.Nlicencias=1;
            pending.Us.Correo=input.Email.Trim();
            pending.Us.Correo2=input.Email2.Trim();
            pending.Us.Telefono=input.Phone.Trim();
            pending.Us.CodigoPostal=input.PostalCode.Trim();
            pending.Us.NombreRazonSocial=input.Name.Trim();
            pending.Us.NSystem="ObleNo";
            pending.Us.NSystemVersion=2.0m;
            pending.Us.ServerTipo="";
            var account=pending.UsuarioInstanciaMAC;
            account.UsuarioNombre=input.Name.Trim();
            account.MAC=device;
            account.Token="";
            account.EstatusID=1;
            account.NInstancias=1;
            account.Correo=input.Email.Trim();
        }
        else if(Stage==AccessStage.Activate)
        {
            // Activate stage re-queries the user so that the license still available at save time
            // is the one activated. This replaces pending and refreshes Enrollment.
            var user=pending.UsuarioInstanciaMAC.UsuarioInstancia;
            var current=await apiClient.ValidateUserAsync(new(user,device),ct);
            if(current.Exito!=1||current.Dato?.UsuarioInstanciaMAC==null)
                throw new WorkflowException("La licencia ya no está disponible para concluir el alta. Valida nuevamente tu usuario.");
            pending=current.Dato;
            pending.UsuarioInstanciaMAC.MAC=device;
            Enrollment=ToEnrollment(pending);
        }
        // Only the hash is stored in pending. The stage then picks the API call: Activate, Demo,
        // or a password update for RecoveryToken.
        var hash=await Task.Run(()=>DesktopPassword.Hash(input.Password.Trim()),ct);
        pending.UsuarioInstanciaMAC.Contraseña=hash;
        var reply=Stage==AccessStage.Activate
            ?await apiClient.ActivateAsync(pending,ct)
            :Stage==AccessStage.Demo
                ?await apiClient.CreateDemoAsync(pending,ct)
                :await apiClient.UpdatePasswordAsync(pending,ct);
        // On success the stage returns to Login whether or not the device now resolves. Pending is
        // replaced only when it does, so the next login prompt sees the new account.
        if(reply.Exito==1)
        {
            var identity=await apiClient.ValidateDeviceAsync(new("",device),ct);
            if(identity.Exito!=0&&identity.Dato?.UsuarioInstanciaMAC?.ID>0)
            {
                pending=identity.Dato;
                Stage=AccessStage.Login;
                Enrollment=LicenseEnrollmentSnapshot.Empty;
            }
            else
            {
                Stage=AccessStage.Login;
                Enrollment=LicenseEnrollmentSnapshot.Empty;
            }
        }
        // A failed reply keeps the stage and pending, so the user can correct the input and retry.
        return new(reply.Exito==1,reply.Mensaje);
    }
    public async Task LogoutAsync(CancellationToken ct)
    {
        // A logout already in progress is joined rather than repeated.
        if(!signingOut.IsCompleted)
        {
            await signingOut.WaitAsync(ct);
            return;
        }
        // RunContinuationsAsynchronously keeps waiters' continuations from running inline inside
        // TrySetResult.
        var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signingOut=completion.Task;
        // Account and device are copied before Clear wipes them. The API is told only if a session
        // was authenticated.
        var identity=new DeviceRequest(desktopSession.Account,desktopSession.DeviceId);
        var authenticated=desktopSession.IsAuthenticated;
        desktopSession.Clear();
        Reset();
        try
        {
            if(authenticated)
                await apiClient.EndSessionAsync(identity,ct);
        }
        catch(Exception)
        {
            // Local state is already cleared, so a failed API call leaves a notice and rethrows.
            // The finally block still completes the task so later calls are not blocked.
            signOutNotice="Tu sesión local está cerrada. No se pudo notificar el cierre a la API.";
            throw;
        }
        finally
        {
            completion.TrySetResult();
        }
    }
    public void Reset()
    {
        pending=null;
        Stage=AccessStage.Login;
        Enrollment=LicenseEnrollmentSnapshot.Empty;
    }
    /// <summary>
    /// Only leaves the Demo stage; any other stage is left untouched.
    /// </summary>
    public void DismissDemo()
    {
        if(Stage!=AccessStage.Demo)return;
        pending=null;
        Stage=AccessStage.Login;
        Enrollment=LicenseEnrollmentSnapshot.Empty;
    }
    /// <summary>
    /// Builds the activation summary with the same blank-field fallbacks as SupportContext. The
    /// leading true distinguishes it from the demo snapshot.
    /// </summary>
    static LicenseEnrollmentSnapshot ToEnrollment(oInstancia value)
    {
        var account=value.UsuarioInstanciaMAC??new();
        var owner=value.Us??new();
        return new(
            true,
            account.UsuarioInstancia?.Trim()??"",
            string.IsNullOrWhiteSpace(account.UsuarioNombre)?(owner.NombreRazonSocial?.Trim()??""):account.UsuarioNombre.Trim(),
            owner.TipoLicencia?.Trim()??"",
            string.IsNullOrWhiteSpace(account.Correo)?(owner.Correo?.Trim()??""):account.Correo.Trim(),
            account.FechaTermino);
    }
    /// <summary>
    /// An empty string means no issue. IDs of zero or less never report one. Otherwise status must
    /// be 1 and local time must not be past FechaTermino; for example, an end date of yesterday
    /// returns the renewal message.
    /// </summary>
    static string LicenseIssue(oUsuarioInstanciaMAC instance)
    {
        if(instance.ID<=0)return "";
        if(instance.EstatusID!=1)
            return "El estatus de tu licencia no permite iniciar sesión. Envía una solicitud a Soporte para revisar o reactivar tu cuenta.";
        if(DateTime.Now>instance.FechaTermino)
            return $"La vigencia de tu licencia terminó el {instance.FechaTermino:dd/MM/yyyy}. Envía una solicitud a Soporte para renovarla.";
        return "";
    }
    /// <summary>
    /// Name needs at least 3 trimmed characters. The postal code length is checked after trimming
    /// but its digits before, so surrounding spaces fail. The phone must keep exactly 10 digits
    /// after stripping other characters, so "(55) 1234-5678" becomes 5512345678. Both emails must
    /// parse.
    /// </summary>
    static void ValidateDemo(RegistrationInput input)
    {
        if(string.IsNullOrWhiteSpace(input.Name)||input.Name.Trim().Length<3)throw new WorkflowException("Captura tu nombre o razón social.");
        if(input.PostalCode.Trim().Length!=5||input.PostalCode.Any(x=>!char.IsDigit(x)))throw new WorkflowException("El código postal debe contener 5 dígitos.");
        var phone=new string(input.Phone.Where(char.IsDigit).ToArray());
        if(phone.Length!=10)throw new WorkflowException("El teléfono debe contener 10 dígitos.");
        if(!MailAddress.TryCreate(input.Email.Trim(),out _)||!MailAddress.TryCreate(input.Email2.Trim(),out _))
            throw new WorkflowException("Captura dos correos electrónicos válidos.");
        input.Phone=phone;
    }
}
