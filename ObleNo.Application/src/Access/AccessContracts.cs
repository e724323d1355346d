/*
 * Declares the access-layer contracts: sign-in stages, license tiers, per-device and per-account
 * credential storage, and update launching. It also holds an immutable license snapshot whose
 * computed properties derive availability, expiry, update availability and a Spanish status label.
 */
namespace ObleNo.Application.Access;

/// <summary>
/// Authentication, Enrollment and Recovery are aliases with the same values as Login, Activate and
/// RecoveryToken, so each pair compares equal.
/// </summary>
public enum AccessStage { Login, Activate, Demo, RecoveryToken, Authentication = Login, Enrollment = Activate, Recovery = RecoveryToken }

public enum IconLicenseTier { Unknown, Plus, Demo, Cloud }

public interface IAccessCredentialStore
{
    Task<SavedAccessCredential> LoadAsync(string deviceId, string account, CancellationToken ct);
    Task SaveAsync(string deviceId, string account, string password, bool enabled, CancellationToken ct);
}

public interface IApplicationUpdateLauncher
{
    Task<UpdateLaunchResult> LaunchAsync(CancellationToken ct);
}

public sealed record LicenseAccountSnapshot(
    string DisplayName,
    string InstanceUser,
    string LicenseUser,
    string LicenseType,
    string SystemName,
    int StatusId,
    DateTime ValidFrom,
    DateTime ValidUntil,
    decimal InstalledVersion,
    decimal AvailableVersion,
    int LicensedInstances,
    int TaxpayerLimit,
    int TaxpayerCount)
{
    public bool IsAvailable => !string.IsNullOrWhiteSpace(InstanceUser);

    /// <summary>
    /// A default ValidUntil means no end date, so the snapshot never counts as expired. Any other
    /// value is compared against local time.
    /// </summary>
    public bool IsExpired => ValidUntil != default && DateTime.Now > ValidUntil;

    /// <summary>
    /// An installed version of 0 is treated as unknown, so no update is reported. For example, 1.5
    /// installed and 1.6 available gives true.
    /// </summary>
    public bool HasAvailableUpdate => InstalledVersion > 0m && AvailableVersion > InstalledVersion;

    /// <summary>
    /// Expiry overrides StatusId, so an expired license with StatusId 1 still reads "Vencida".
    /// Unmapped ids such as 3 read "Estatus 3".
    /// </summary>
    public string StatusText => IsExpired
        ? "Vencida"
        : StatusId switch
        {
            0 => "Inactiva",
            1 => "Activa",
            _ => $"Estatus {StatusId}"
        };

    /// <summary>
    /// A blank InstanceUser makes IsAvailable false, a default ValidUntil keeps IsExpired false,
    /// and zero versions report no update, so StatusText is "Inactiva".
    /// </summary>
    public static LicenseAccountSnapshot Empty { get; } = new(
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        "ObleNo",
        0,
        default,
        default,
        0m,
        0m,
        0,
        0,
        0);
}
public sealed record UpdateLaunchResult(bool Success, string Message);
