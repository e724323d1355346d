/*
 * Keeps a fixed list of planned workspace modules and a per-instance UI state with theme and
 * sidebar flags. Only the theme is persisted, as a small JSON file under the user's local
 * application data. It is read once in the constructor and rewritten on every theme toggle. The
 * sidebar flag lives in memory only and starts expanded in each new instance.
 */
using System.IO;
using System.Text.Json;

namespace ObleNo.Application.Workspace;

public sealed record WorkspaceModule(string Id, string Title, string Icon, string Description);

public static class ModuleCatalog
{
    /// <summary>
    /// Array.AsReadOnly wraps the array, so callers cannot replace entries through this property.
    /// </summary>
    public static IReadOnlyList<WorkspaceModule> Planned { get; } = Array.AsReadOnly(new WorkspaceModule[]
    {
        new("sat", "Descarga SAT", "cloud", "Descarga tus comprobantes desde este equipo."),
        new("solicitudes", "Descarga masiva", "layers", "Consulta y administra tus solicitudes."),
        new("reportes", "Visores fiscales", "chart", "Revisa ingresos, gastos e impuestos.")
    });
}

public sealed class WorkspaceState
{
    private const string PreferenceFileName = "workspace-preferences.json";
    private readonly string preferenceFile;

    public WorkspaceState()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Hybrid");
        preferenceFile = Path.Combine(directory, PreferenceFileName);
        // A missing, unreadable or malformed file yields false, so the state starts in light mode.
        IsDarkMode = ReadThemePreference(preferenceFile);
    }

    public bool IsDarkMode { get; private set; }
    public bool IsDark => IsDarkMode;
    public bool IsSidebarCollapsed { get; private set; }

    public void ToggleTheme()
    {
        IsDarkMode = !IsDarkMode;
        // The in-memory value flips first. If saving fails, the session keeps the new theme but
        // the next start reads the old one.
        SaveThemePreference();
    }

    public void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    private void SaveThemePreference()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(preferenceFile)!);
            // Writing to a .tmp file and then moving it over the target means an interrupted write
            // leaves only the temporary file, not a truncated preference file.
            var temp = preferenceFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new ThemePreference(IsDarkMode)));
            File.Move(temp, preferenceFile, overwrite: true);
        }
        catch (IOException)
        {
            // Persisting the appearance is a convenience. The current session remains fully usable.
        }
        catch (UnauthorizedAccessException)
        {
            // Persisting the appearance is a convenience. The current session remains fully usable.
        }
    }

    private static bool ReadThemePreference(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            var preference = JsonSerializer.Deserialize<ThemePreference>(File.ReadAllText(path));
            // A file containing the JSON literal null deserializes to null and gives false. A JSON
            // object without IsDarkMode also gives false.
            return preference?.IsDarkMode ?? false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// System.Text.Json's default naming writes this record as {"IsDarkMode":true} or
    /// {"IsDarkMode":false}.
    /// </summary>
    private sealed record ThemePreference(bool IsDarkMode);
}
