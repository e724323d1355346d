/*
 * Copies every top-level XML file in the source folder that has no file of the same name in the
 * validation folder into the destination folder, leaving files that already exist there untouched.
 * It returns counts of source files, validation names, pending files and files actually copied.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Tools;

namespace ObleNo.Platform.Windows;

public sealed class WindowsXmlOrganizerStore : IXmlOrganizerStore
{
    public async Task<XmlOrganizerResult> OrganizeAsync(XmlOrganizerRequest request, CancellationToken ct)
    {
        var source = RequireDirectory(request.Source, "origen");
        var validation = RequireDirectory(request.Validation, "validación");
        var destination = Path.GetFullPath(request.Destination);
        Directory.CreateDirectory(destination);

        // Only the top level is scanned, and names are compared ignoring case.
        var sourceFiles = Directory.EnumerateFiles(source, "*.xml", SearchOption.TopDirectoryOnly).ToArray();
        var validationNames = Directory.EnumerateFiles(validation, "*.xml", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var pending = sourceFiles.Where(x => !validationNames.Contains(Path.GetFileName(x))).ToArray();
        var copied = 0;
        foreach (var path in pending)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(destination, Path.GetFileName(path));
            // An existing target is skipped and not counted as copied.
            if (File.Exists(target)) continue;
            // A uniquely named temp file with CreateNew keeps a partial copy from ever taking the
            // target's name.
            var temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    await input.CopyToAsync(output, ct);
                // The move does not overwrite, so it throws if the target appeared after the
                // existence check; finally removes the temp file whenever the copy or the move
                // fails.
                File.Move(temporary, target);
                copied++;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // For example, 10 source files, 3 of whose names are among the 4 validation names, give 7
        // pending; if 2 targets already exist, copied is 5.
        return new XmlOrganizerResult(sourceFiles.Length, validationNames.Count, pending.Length, copied);
    }

    /// <summary>
    /// Resolves to a full path and throws WorkflowException with the given label when the folder
    /// does not exist.
    /// </summary>
    private static string RequireDirectory(string path, string label)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) throw new WorkflowException($"La carpeta de {label} no existe.");
        return full;
    }
}
