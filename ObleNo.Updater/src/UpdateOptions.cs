/*
 * Turns updater command-line arguments into an immutable options record and validates them along
 * the way. Parse first collects "--name value" pairs. It then checks that the install folder
 * exists and that the package and optional acknowledgement addresses are absolute HTTPS URLs,
 * throwing otherwise. Required enforces the mandatory keys, and CreatePreview builds a record
 * without any of these checks.
 */
using System.Globalization;
using System.IO;

namespace ObleNo.Updater;

public sealed record UpdateOptions(int ParentProcessId, string InstallDirectory, string MainExecutable,
    string PackageUrl, string? AcknowledgeUrl, string DeviceId, string CurrentVersion, string TargetVersion,
    string? Sha256)
{
    /// <summary>
    /// Joins the validated folder with a bare file name, because Parse strips any directory part
    /// from main-exe.
    /// </summary>
    public string MainExecutablePath => Path.Combine(InstallDirectory, MainExecutable);

    public static UpdateOptions CreatePreview() => new(
        0, AppContext.BaseDirectory, "ObleNo.exe", "https://www.product.example/", null, string.Empty, "—", "—", null);

    public static UpdateOptions Parse(IReadOnlyList<string> args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys match case-insensitively and a repeated key keeps its last value; a trailing
        // "--key" with no value, and any token not starting with "--", are ignored.
        for (var i = 0; i < args.Count; i++)
        {
            var key = args[i];
            if (key.StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Count)
            {
                // The pre-increment consumes the value token, so a value that itself begins with
                // "--" is stored as a value rather than read as a key.
                values[key[2..]] = args[++i];
            }
        }

        // Trimming trailing separators makes "C:\App\" and "C:\App" give the same path.
        var installDir = Path.GetFullPath(Required(values, "install-dir")).TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(installDir))
        {
            throw new DirectoryNotFoundException("No se encontró la carpeta de instalación de ObleNo.");
        }

        if (!Uri.TryCreate(Required(values, "package-url"), UriKind.Absolute, out var package) ||
            package.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("La dirección del paquete de actualización no es HTTPS.");
        }

        values.TryGetValue("acknowledge-url", out var acknowledge);
        if (!string.IsNullOrWhiteSpace(acknowledge))
        {
            if (!Uri.TryCreate(acknowledge, UriKind.Absolute, out var ack) || ack.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException("La dirección de confirmación de actualización no es HTTPS.");
            }
        }

        // NumberStyles.None accepts digits only, so "1234" gives 1234, while "-5", " 12" or a
        // missing key leave 0.
        _ = int.TryParse(values.GetValueOrDefault("parent-pid"), NumberStyles.None,
            CultureInfo.InvariantCulture, out var parentProcessId);

        return new UpdateOptions(
            parentProcessId,
            installDir,
            Path.GetFileName(values.GetValueOrDefault("main-exe", "ObleNo.exe")),
            package.AbsoluteUri,
            acknowledge,
            values.GetValueOrDefault("device-id", string.Empty),
            values.GetValueOrDefault("current-version", "0"),
            Required(values, "target-version"),
            values.GetValueOrDefault("sha256"));
    }

    /// <summary>
    /// Only values read through here are trimmed; the optional values in Parse are used as given.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string key)
    {
        if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"Falta el parámetro requerido --{key}.");
        }

        return value.Trim();
    }
}

public enum UpdateStep { Preparing, Downloading, Verifying, Installing, Starting, Completed }
