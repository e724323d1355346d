/*
 * Stores remembered sign-in passwords in one JSON map, keyed by device and account. Both public
 * methods take the same semaphore and read the whole file first. LoadAsync unprotects the stored
 * Base64 with DPAPI. SaveAsync protects a new password or drops an entry, then rewrites the file
 * through a temporary copy. A missing or unparseable file reads as empty, so the next save starts
 * a new one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using ObleNo.Application.Access;

namespace ObleNo.Platform.Windows;

/// <summary>
/// Keeps one "remember password" entry per device and account in
/// %LOCALAPPDATA%\ObleNo\Hybrid\Configuration\access-credentials.json, the password protected with
/// DPAPI for the current Windows user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAccessCredentialStore : IAccessCredentialStore
{
    /// <summary>
    /// A one-slot semaphore serialises loads and saves on this instance, so one save's
    /// read-modify-write cannot interleave with another's.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Hybrid", "Configuration", "access-credentials.json");

    /// <summary>Returns null when this device has no entry for the account.</summary>
    public async Task<SavedAccessCredential> LoadAsync(string deviceId, string account, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var entries = await ReadAsync(ct);
            // The key ignores case and surrounding spaces, so " abc " and "ABC" find the same
            // entry.
            if (!entries.TryGetValue(Key(deviceId, account), out var entry)) return null;
            // Unprotecting succeeds only for the Windows user who saved the entry. Bad Base64, or
            // data protected by another user, throws out of this method.
            var password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(entry.Password), null, DataProtectionScope.CurrentUser));
            // The account comes back as it was saved, trimmed, not as the caller passed it.
            return new SavedAccessCredential(entry.Account, password, true);
        }
        finally { gate.Release(); }
    }

    /// <summary>Saving with enabled false removes the entry.</summary>
    public async Task SaveAsync(string deviceId, string account, string password, bool enabled, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var entries = await ReadAsync(ct);
            var key = Key(deviceId, account);
            // Enabling overwrites any earlier entry for the same key.
            if (enabled)
                entries[key] = new(account.Trim(), Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)));
            else if (!entries.Remove(key)) return;
            // Reached only after an entry was added or removed; disabling an entry that does not
            // exist returns earlier without touching the file.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The data is written to a .tmp file that is then moved over the real one, so a failed
            // write leaves the previous file in place.
            var temporary = FilePath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(entries), ct);
            File.Move(temporary, FilePath, overwrite: true);
        }
        finally { gate.Release(); }
    }

    private static async Task<Dictionary<string, Entry>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(FilePath)) return [];
        // Unreadable JSON or a JSON null yields an empty map, so the next save replaces a damaged
        // file and its old entries are lost.
        try { return JsonSerializer.Deserialize<Dictionary<string, Entry>>(await File.ReadAllTextAsync(FilePath, ct)) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Device " ab12 " and account "Demo" give the key "AB12|DEMO".
    /// </summary>
    private static string Key(string deviceId, string account) => $"{deviceId.Trim().ToUpperInvariant()}|{account.Trim().ToUpperInvariant()}";

    private sealed record Entry(string Account, string Password);
}
