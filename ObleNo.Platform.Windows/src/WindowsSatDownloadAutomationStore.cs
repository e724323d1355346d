/*
 * Keeps SAT download automation settings as a list of records in one JSON file under local
 * application data, each keyed by machine identifier and taxpayer RFC, compared after trimming and
 * upper-casing. LoadAsync and SaveAsync each hold the instance's semaphore while ReadAsync loads
 * the whole file and, when something changes, WriteAsync rewrites it. ReadAsync falls back to an
 * older file location and accepts either a bare JSON array or a versioned object. WriteAsync
 * always writes the versioned object to the current location and then tries to remove the older
 * file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Downloads;

namespace ObleNo.Platform.Windows;

/// <summary>Persists SAT download automation in a local JSON file.</summary>
public sealed class WindowsSatDownloadAutomationStore : ISatDownloadAutomationStore
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// One-permit semaphore that makes each read-modify-write in this instance run alone; it does
    /// not coordinate separate instances.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Case-insensitive property names let files whose names differ in case from the class's
    /// properties still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Hybrid", "Configuration", "sat-download-automation.json");
    /// <summary>
    /// Older location, one folder up; ReadAsync reads it only when the current file does not exist.
    /// </summary>
    private static string LegacyFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Hybrid", "sat-download-automation.json");

    public async Task<oUsuarioContribuyenteDescargaSAT?> LoadAsync(
        string machineId, string taxpayerRfc, int taxpayerId, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var machine = Normalize(machineId);
            var rfc = Normalize(taxpayerRfc);
            var items = await ReadAsync(ct);
            // An exact match on normalized machine and RFC wins before any fallback is tried.
            var item = items.FirstOrDefault(x => Normalize(x.MAC) == machine && Normalize(x.RFCContribuyente) == rfc);
            if (item is not null) return item;

            // Fallback: claim a record that has neither machine nor RFC but has the same taxpayer
            // ID. For example, {MAC "", RFC "", ID 7} loaded with ("ab-12", " xaxx010101000 ", 7)
            // gets MAC "ab-12" and RFC "XAXX010101000" and is written back, so the next load finds
            // it through the exact match.
            item = items.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.MAC)
                && string.IsNullOrWhiteSpace(x.RFCContribuyente) && x.UsuarioContribuyenteID == taxpayerId);
            if (item is null) return null;
            item.MAC = machineId;
            item.RFCContribuyente = rfc;
            await WriteAsync(items, ct);
            return item;
        }
        finally { gate.Release(); }
    }

    public async Task SaveAsync(oUsuarioContribuyenteDescargaSAT configuration, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The machine is only trimmed, while the RFC is fully normalized; both must be
            // non-empty before the file is read.
            configuration.MAC = configuration.MAC?.Trim() ?? string.Empty;
            configuration.RFCContribuyente = Normalize(configuration.RFCContribuyente);
            if (configuration.MAC.Length == 0 || configuration.RFCContribuyente.Length == 0)
                throw new InvalidOperationException("La configuración SAT requiere la máquina y el RFC del contribuyente.");

            var items = await ReadAsync(ct);
            // Every stored record with the same normalized key is removed before the new one is
            // added, so the key ends up with exactly one record.
            items.RemoveAll(x => Normalize(x.MAC) == Normalize(configuration.MAC)
                && Normalize(x.RFCContribuyente) == configuration.RFCContribuyente);
            items.Add(configuration);
            await WriteAsync(items, ct);
        }
        finally { gate.Release(); }
    }

    private static async Task<List<oUsuarioContribuyenteDescargaSAT>> ReadAsync(CancellationToken ct)
    {
        // The current path is preferred; the legacy path is used only when the current file does
        // not exist.
        var path = File.Exists(FilePath) ? FilePath : LegacyFilePath;
        if (!File.Exists(path)) return [];
        // JSON that fails to parse reads as an empty list, so LoadAsync returns null and the next
        // SaveAsync writes a file holding only the new record.
        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            // A leading '[' marks the bare-array format; anything else is read as the versioned
            // object.
            if (json.TrimStart().StartsWith("[", StringComparison.Ordinal))
                return JsonSerializer.Deserialize<List<oUsuarioContribuyenteDescargaSAT>>(json, JsonOptions) ?? [];
            var file = JsonSerializer.Deserialize<ConfigurationFile>(json, JsonOptions);
            return file?.Configurations ?? [];
        }
        catch (JsonException) { return []; }
    }

    private static async Task WriteAsync(List<oUsuarioContribuyenteDescargaSAT> items, CancellationToken ct)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        // Records are sorted by normalized machine, then RFC, so the file's order does not depend
        // on the order of saves.
        var ordered = items.OrderBy(x => Normalize(x.MAC)).ThenBy(x => Normalize(x.RFCContribuyente)).ToList();
        var file = new ConfigurationFile { Version = CurrentVersion, Configurations = ordered };
        // The JSON goes to a .tmp file that is then moved over the target, so the target never
        // holds partly written JSON.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(file, JsonOptions), ct);
        File.Move(temporary, path, overwrite: true);
        // Once the current file exists, the legacy copy is removed so ReadAsync stops falling back
        // to it; I/O and permission errors are ignored so a leftover legacy file does not fail the
        // save.
        if (!LegacyFilePath.Equals(path, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(LegacyFilePath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Null becomes empty; " ab-12 " becomes "AB-12".
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? string.Empty;

    /// <summary>
    /// Versioned shape written to disk; ReadAsync also accepts a bare array of records.
    /// </summary>
    private sealed class ConfigurationFile
    {
        public int Version { get; set; } = CurrentVersion;
        public List<oUsuarioContribuyenteDescargaSAT> Configurations { get; set; } = [];
    }
}
