/*
 * Saves report bytes under a root folder after checking the suggested name and extension. The data
 * is written to a random .tmp file and then moved to a name that is not already taken. The first
 * try uses the plain name; later tries add a timestamp and the attempt number. SaveAsync is the
 * same call with the extension fixed to .xlsx.
 */
namespace ObleNo.LocalServices;

/// <summary>Stores generated reports without overwriting existing files.</summary>
public sealed class ReportFileStore
{
    private readonly string root;

    public ReportFileStore(string root) => this.root = root;

    public async Task<string> SaveAsync(string suggestedName, byte[] data, CancellationToken ct)
        => await SaveWithExtensionAsync(suggestedName, ".xlsx", data, ct);

    public async Task<string> SaveWithExtensionAsync(
        string suggestedName,
        string requiredExtension,
        byte[] data,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The extension must start with '.' and have no invalid file-name characters, as in
        // ".xlsx". It is matched case-insensitively but written in lower case.
        if (string.IsNullOrWhiteSpace(requiredExtension) || requiredExtension[0] != '.' ||
            requiredExtension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new IOException("Extensión de reporte no válida.");
        }
        if (!Path.GetExtension(suggestedName).Equals(requiredExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("El reporte debe utilizar la extensión " + requiredExtension + ".");
        }
        var name = Path.GetFileNameWithoutExtension(suggestedName);
        // The suggested name must be a bare file name with no directory part, and its base name
        // must not be blank or contain reserved or control characters.
        if (suggestedName != Path.GetFileName(suggestedName) ||
            name.IndexOfAny(['/', '\\', ':', '<', '>', '"', '|', '?', '*']) >= 0 ||
            name.Any(char.IsControl) || string.IsNullOrWhiteSpace(name))
        { throw new IOException("Nombre de reporte no válido."); }
        // Write to a temporary file first so partial content never gets the final name.
        name = name.Trim().TrimEnd('.');
        // After trailing dots and spaces are trimmed, names longer than 160 characters are cut to
        // 160.
        if (name.Length > 160)
        { name = name[..160]; }
        Directory.CreateDirectory(root);
        var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, data, ct);
            // Up to 1000 names are tried. Attempt 3, for example, gives name +
            // "_yyyyMMdd_HHmmss_fff_3" + extension.
            for (var attempt = 0; attempt < 1000; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var suffix = attempt == 0 ? "" : $"_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{attempt}";
                var final = Path.Combine(root, name + suffix + requiredExtension.ToLowerInvariant());
                try
                {
                    // With overwrite off, an existing file is never replaced. Only an IOException
                    // where the target now exists is caught; every other error propagates.
                    File.Move(temporary, final, overwrite: false);
                    return final;
                }
                catch (IOException) when (File.Exists(final))
                {
                    // Another export won the race for this candidate name; try the next one.
                }
            }
            throw new IOException("No se pudo asignar un nombre libre al reporte.");
        }
        finally
        {
            // After a successful move the temporary file is gone, so this deletes it only after a
            // failure or cancellation.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
