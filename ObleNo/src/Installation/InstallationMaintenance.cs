/*
 * Moves application files left by an earlier install out of the install folder into a backup
 * folder, by comparing the old file list with the current manifest. ReadInventory loads a JSON
 * array of relative paths. ArchiveObsolete normalizes them and keeps only binaries at the top
 * level or files under wwwroot, .playwright or runtimes. It checks that each path stays inside the
 * install and is not reached through a reparse point, then moves it. Files still listed, locked or
 * denied stay put, and the moved list is saved as archived-files.json in the backup folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObleNo.Installation;

/// <summary>Contrato auditable entre la aplicación y su actualizador.</summary>
public static class InstallationMaintenance
{
    public const string ManifestName = "obleno-install-files.json";
    public const string LegacyManifestName = "obleno-legacy-files.json";
    public const string UpdaterPath = "Maintenance/ObleNo.Maintenance.exe";

    /// <summary>
    /// A missing file yields an empty array, as does a JSON null; malformed JSON makes the
    /// deserializer throw.
    /// </summary>
    public static string[] ReadInventory(string path)
        => File.Exists(path)
            ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? []
            : [];

    /// <summary>
    /// Mueve fuera de la instalación los archivos antiguos de la aplicación que ya no
    /// figuran en el inventario actual. El actualizador de Maintenance nunca se archiva.
    /// </summary>
    public static IReadOnlyList<string> ArchiveObsolete(
        string installRoot, IEnumerable<string> previousFiles, string backupRoot)
    {
        // Trailing separator keeps prefix checks exact, so a sibling such as "ObleNo2" never
        // counts as inside "ObleNo".
        var root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Both ObleNo.exe and the Maintenance updater must exist, so a folder that is not an
        // install returns an empty list without touching anything.
        if (!File.Exists(Path.Combine(root, "ObleNo.exe")) ||
            !File.Exists(Path.Combine(root, UpdaterPath)))
        {
            return [];
        }

        var current = ReadInventory(Path.Combine(root, ManifestName))
            .Select(Normalize)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty or missing current manifest stops here, since otherwise every previous file
        // would look obsolete.
        if (current.Count == 0) return [];

        var backup = Path.GetFullPath(backupRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Rejects a backup folder inside the install or an install inside the backup, either of
        // which would mix moved files with the files being cleaned.
        if (backup.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            root.StartsWith(backup, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("El respaldo debe estar fuera de la instalación.");
        }

        var archived = new List<string>();
        // Adds fixed legacy names to the previous inventory, then normalizes and de-duplicates
        // ignoring case, so "A\b.dll" and "a/B.dll" are handled once.
        foreach (var relative in previousFiles.Concat(["ObleNoupdate.exe",
            "ObleNoupdate.exe.config", "ObleNoupdate.pdb", "CalnoTia.dll", "ClassDB.dll"])
            .Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // IsApplicationFile runs before Resolve, so entries with empty, "." or ".." segments
            // are skipped before they reach the throwing path checks; the Maintenance updater path
            // also fails this test, so it is never moved.
            if (current.Contains(relative) || !IsApplicationFile(relative)) continue;
            var source = Resolve(root, relative);
            // Missing files and files reached through a reparse point are left in place.
            if (!File.Exists(source) || HasReparsePoint(root, source)) continue;
            var destination = Resolve(backup, relative);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // If the move throws one of the two caught exceptions, the file stays in place and
                // is not added to the archived list.
                File.Move(source, destination);
                archived.Add(relative);
            }
            catch (IOException)
            {
                // Windows conserva los binarios en uso.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        // The record lists relative paths in forward-slash form and is written only when at least
        // one file moved.
        if (archived.Count > 0)
            File.WriteAllText(Path.Combine(backup, "archived-files.json"),
                JsonSerializer.Serialize(archived));
        return archived;
    }


    /// <summary>
    /// Examples: "wwwroot/css/app.css" passes by prefix, "logs/app.dll" fails because its folder is
    /// not one of the three prefixes, "Foo.dll" and "Foo.deps.json" pass, and "appsettings.json"
    /// fails.
    /// </summary>
    private static bool IsApplicationFile(string relative)
    {
        var segments = relative.Split('/');
        if (segments.Any(static segment => segment is "" or "." or ".."))
        {
            return false;
        }
        if (relative.StartsWith("wwwroot/", StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith(".playwright/", StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith("runtimes/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (relative.Contains('/'))
        {
            return false;
        }

        var extension = Path.GetExtension(relative).ToLowerInvariant();
        return extension is ".dll" or ".exe" or ".pdb" ||
            relative.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) ||
            relative.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase) ||
            relative.Equals("ObleNoupdate.exe.config", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns backslashes into slashes so inventory entries compare and split the same way with
    /// either separator.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/');

    private static string Resolve(string root, string relative)
    {
        if (Path.IsPathRooted(relative))
            throw new IOException("Ruta de inventario inválida.");
        // GetFullPath collapses ".." steps, so the prefix check against root, which ends in a
        // separator, sees where the path really lands; a path outside the root throws.
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Ruta fuera de la instalación.");
        return full;
    }

    private static bool HasReparsePoint(string root, string file)
    {
        // Walks from the file up through each parent folder, checking the file, every folder in
        // between and the root itself, and stops once it reaches root.
        for (var current = file; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
            if (current.TrimEnd(Path.DirectorySeparatorChar)
                .Equals(root.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)) break;
        }
        return false;
    }
}
