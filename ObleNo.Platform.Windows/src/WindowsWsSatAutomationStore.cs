/*
 * Keeps WS SAT automation settings as a list of records in one JSON file under local application
 * data, each keyed by machine identifier and taxpayer RFC, compared after trimming and
 * upper-casing. Each public call holds the instance's semaphore while ReadAsync loads the whole
 * list and, for saves, WriteAsync rewrites it. ReadAsync accepts either a bare JSON array or a
 * versioned object. WriteAsync always writes the versioned object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Downloads;

namespace ObleNo.Platform.Windows;

/// <summary>Persists WS SAT automation in a local JSON file.</summary>
public sealed class WindowsWsSatAutomationStore : IWsSatAutomationStore
{
    private const int CurrentVersion = 1;
    /// <summary>
    /// One-permit semaphore that makes each read-modify-write in this instance run alone; it does
    /// not coordinate separate instances.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Hybrid", "Configuration", "ws-sat-automation.json");

    public async Task<oUsuarioContribuyenteDescargaWsSAT?> LoadAsync(
        string machineId, string taxpayerRfc, int taxpayerId, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The taxpayer ID is not used here: lookup is by machine and RFC only, and loading
            // never writes.
            var items = await ReadAsync(ct);
            var machine = Normalize(machineId);
            var rfc = Normalize(taxpayerRfc);
            // Returns the first normalized match, or null when none exists, including when the
            // file is missing or unreadable.
            return items.FirstOrDefault(x => Normalize(x.MAC) == machine && Normalize(x.RFCContribuyente) == rfc);
        }
        finally { gate.Release(); }
    }

    public async Task SaveAsync(oUsuarioContribuyenteDescargaWsSAT configuration, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // The machine is only trimmed, while the RFC is fully normalized; both must be
            // non-empty before the file is read.
            configuration.MAC = configuration.MAC?.Trim() ?? string.Empty;
            configuration.RFCContribuyente = Normalize(configuration.RFCContribuyente);
            if (configuration.MAC.Length == 0 || configuration.RFCContribuyente.Length == 0)
                throw new InvalidOperationException("La configuración WS SAT requiere la máquina y el RFC del contribuyente.");

            var items = await ReadAsync(ct);
            // Every record with the same normalized key is removed before the new one is added,
            // leaving exactly one record for that key.
            items.RemoveAll(x => Normalize(x.MAC) == Normalize(configuration.MAC)
                && Normalize(x.RFCContribuyente) == configuration.RFCContribuyente);
            items.Add(configuration);
            await WriteAsync(items, ct);
        }
        finally { gate.Release(); }
    }

    private static async Task<List<oUsuarioContribuyenteDescargaWsSAT>> ReadAsync(CancellationToken ct)
    {
        // A missing file is an empty list. JSON that fails to parse is also treated as empty, so
        // the next save keeps only the new record.
        if (!File.Exists(FilePath)) return [];
        try
        {
            var json = await File.ReadAllTextAsync(FilePath, ct);
            // A leading '[' marks the bare-array format; anything else is read as the versioned
            // object.
            if (json.TrimStart().StartsWith("[", StringComparison.Ordinal))
                return JsonSerializer.Deserialize<List<oUsuarioContribuyenteDescargaWsSAT>>(json, JsonOptions) ?? [];
            var file = JsonSerializer.Deserialize<ConfigurationFile>(json, JsonOptions);
            return file?.Configurations ?? [];
        }
        catch (JsonException) { return []; }
    }

    private static async Task WriteAsync(List<oUsuarioContribuyenteDescargaWsSAT> items, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        // Sorting by normalized machine, then RFC, keeps the file's order independent of the order
        // of saves.
        var ordered = items.OrderBy(x => Normalize(x.MAC)).ThenBy(x => Normalize(x.RFCContribuyente)).ToList();
        var file = new ConfigurationFile { Version = CurrentVersion, Configurations = ordered };
        // Writing to .tmp and then moving it over the target means the target never holds partly
        // written JSON.
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(file, JsonOptions), ct);
        File.Move(temporary, FilePath, overwrite: true);
    }

    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? string.Empty;

    private sealed class ConfigurationFile
    {
        public int Version { get; set; } = CurrentVersion;
        public List<oUsuarioContribuyenteDescargaWsSAT> Configurations { get; set; } = [];
    }
}
