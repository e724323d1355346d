using System.Text.Json;
using CalnoTia.Objetos.Licencias;

namespace ObleNo.Application.Access;

/// <summary>
/// The signed-in user, licence and taxpayer catalogue of this desktop. Revision moves and Changed
/// fires on every start, clear, selection and catalogue change, so work begun under an older
/// revision can tell that its context is gone.
/// </summary>
public sealed class DesktopSession
{
    private readonly object gate = new();
    private oInstancia? instance;
    private long revision;

    public event Action? Changed;

    public long Revision => Interlocked.Read(ref revision);
    public bool IsAuthenticated { get; private set; }
    public string Account { get; private set; } = "";
    public string UserName { get; private set; } = "";
    public string DeviceId { get; private set; } = "";
    public DateTime ValidUntil { get; private set; }
    public IReadOnlyList<Taxpayer> Taxpayers { get; private set; } = [];
    public Taxpayer? SelectedTaxpayer { get; private set; }
    public bool IsSigningOut { get; private set; }
    public bool IsClosing { get; private set; }
    public bool IsClosingFading { get; private set; }

    public string LicenseType => instance?.Us?.TipoLicencia?.Trim() ?? "";
    public int RfcLimit => instance?.Us?.LimiteRFCs ?? 0;
    public int OwnerId => instance?.Us?.ID ?? 0;
    public bool HasCloudPrivileges => IsAuthenticated && LicenseAccessPolicy.HasCloudPrivileges(LicenseType);
    public bool CanAccessSpecialTools => IsAuthenticated && Account.Trim().Equals("GARDABEX", StringComparison.OrdinalIgnoreCase);
    public decimal InstalledVersion => LicenseDetails.InstalledVersion;
    public decimal AvailableVersion => LicenseDetails.AvailableVersion;
    public bool HasAvailableUpdate => IsAuthenticated && LicenseDetails.HasAvailableUpdate;

    public LicenseAccountSnapshot LicenseDetails
    {
        get
        {
            var current = instance;
            if (current is null || !IsAuthenticated) return LicenseAccountSnapshot.Empty;
            var mac = current.UsuarioInstanciaMAC ?? new();
            var owner = current.Us ?? new();
            var system = string.IsNullOrWhiteSpace(owner.NSystem) ? "ObleNo" : owner.NSystem.Trim();
            // The newest version the API lists for this system is the one available to install.
            var available = (current.NSystem ?? []).Where(x => string.Equals(x.NSystem?.Trim(), system, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Version).DefaultIfEmpty(owner.NSystemVersion).Max();
            return new(UserName, Account, owner.Usuario ?? "", LicenseType, system, mac.EstatusID, mac.FechaInicio, ValidUntil,
                mac.NSystemVersion, available, mac.NInstancias, RfcLimit, Taxpayers.Count);
        }
    }

    public void Start(string account, string userName, string deviceId, DateTime validUntil, Taxpayer[] taxpayers, oInstancia instance)
    {
        lock (gate)
        {
            this.instance = instance;
            Account = account;
            UserName = userName;
            DeviceId = deviceId;
            ValidUntil = validUntil;
            Taxpayers = taxpayers;
            SelectedTaxpayer = null;
            IsAuthenticated = true;
            IsSigningOut = false;
            Interlocked.Increment(ref revision);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Throws the message the UI shows when no one is signed in.
    /// </summary>
    public void RequireAccess()
    {
        if (!IsAuthenticated) throw new WorkflowException("Tu sesión no está activa. Inicia sesión para continuar.");
    }

    public void SelectTaxpayer(int id)
    {
        lock (gate)
        {
            RequireAccess();
            SelectedTaxpayer = Taxpayers.FirstOrDefault(x => x.Id == id)
                ?? throw new WorkflowException("El contribuyente seleccionado no pertenece a tu licencia.");
            Interlocked.Increment(ref revision);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A deep copy of the taxpayer record, so an editor can change it without touching the session.
    /// </summary>
    public oUsuarioContribuyente CopyTaxpayer(int id)
    {
        RequireAccess();
        var record = instance?.lstUsuarioContribuyente?.FirstOrDefault(x => x.ID == id)
            ?? throw new WorkflowException("El contribuyente no existe en el catálogo de tu licencia.");
        return JsonSerializer.Deserialize<oUsuarioContribuyente>(JsonSerializer.Serialize(record))!;
    }

    /// <summary>
    /// Replaces the taxpayer catalogue; the selection stays when its taxpayer is still listed.
    /// </summary>
    public void UpdateCatalog(List<oUsuarioContribuyente> catalog)
    {
        lock (gate)
        {
            RequireAccess();
            instance!.lstUsuarioContribuyente = catalog;
            Taxpayers = catalog.Select(x => new Taxpayer(x.ID, x.RFC, x.RazonSocial)).ToArray();
            SelectedTaxpayer = Taxpayers.FirstOrDefault(x => x.Id == SelectedTaxpayer?.Id);
            Interlocked.Increment(ref revision);
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (gate)
        {
            instance = null;
            IsAuthenticated = false;
            Account = UserName = DeviceId = "";
            ValidUntil = default;
            Taxpayers = [];
            SelectedTaxpayer = null;
            Interlocked.Increment(ref revision);
        }
        Changed?.Invoke();
    }

    public void BeginSignOut() => SetState(() => IsSigningOut = true);
    public void EndSignOut() => SetState(() => IsSigningOut = false);

    /// <summary>
    /// The window calls these while it closes: first the farewell screen, then its fade.
    /// </summary>
    public void BeginClosing() => SetState(() => IsClosing = true);
    public void FadeClosing() => SetState(() => IsClosingFading = true);

    private void SetState(Action change)
    {
        lock (gate) change();
        Changed?.Invoke();
    }
}
