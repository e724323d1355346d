/*
 * Stores invoice XML files taken from a zip under a fixed folder tree below the root, one file per
 * UUID. MissingAsync and StoreAsync both require session access and build each target path with
 * FilePath, which checks every part and confirms that the result stays under the root. StoreAsync
 * copies only entries whose file name matches an expected UUID, writes through temp files and
 * never replaces a file that already exists.
 */
using System.IO.Compression;
using ObleNo.Application.Access;
using ObleNo.Application.Tools;

namespace ObleNo.Platform.Windows;

/// <summary>
/// Stores invoice XMLs under Root\RFC\portal\query type\year\period\voucher type\UUID.xml.
/// The root defaults to C:\ObleNo; a caller may name another folder.
/// </summary>
public sealed class WindowsXmlSynchronizationStore(DesktopSession session, string root = WindowsXmlSynchronizationStore.Root) : IXmlSynchronizationStore
{
    internal const string Root = @"C:\ObleNo";
    public Task<IReadOnlyList<XmlDownloadItem>> MissingAsync(
        string portal, IReadOnlyList<XmlDownloadItem> rows, CancellationToken ct)
    {
        // A row is missing when its computed path has no file; any row with an unacceptable path
        // part makes the whole call throw.
        session.RequireAccess(); ct.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<XmlDownloadItem>>(
            rows.Where(row => !File.Exists(FilePath(portal, row))).ToArray());
    }
    public async Task<int> StoreAsync(string portal, IReadOnlyList<XmlDownloadItem> rows, byte[] zip, CancellationToken ct)
    {
        session.RequireAccess();
        // Keys are UUID plus ".xml", ignoring case; duplicate UUIDs among the rows make
        // ToDictionary throw.
        var expected = rows.ToDictionary(x => x.UUID + ".xml", StringComparer.OrdinalIgnoreCase);
        var stored = 0;
        await using var memory = new MemoryStream(zip, false);
        using var archive = new ZipArchive(memory, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Folders inside the zip are ignored, and entries whose names match no row are
            // skipped.
            var name = Path.GetFileName(entry.FullName);
            if (!expected.TryGetValue(name, out var row)) continue;
            var destination = FilePath(portal, row); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // An XML file that is already stored is kept as it is and not counted.
            if (File.Exists(destination)) continue;
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                await using (var source = entry.Open())
                await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    await source.CopyToAsync(target, ct);
                // The move does not overwrite; the count covers only newly written files.
                File.Move(temporary, destination); stored++;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return stored;
    }
    /// <summary>
    /// Builds Root\RFC\portal\query type\year\period\voucher type\UUID.xml. For example, root
    /// C:\ObleNo with RFC "AAA010101AAA", portal "P", year 2024 and period 3 gives
    /// C:\ObleNo\AAA010101AAA\P\...\2024\3\...\UUID.xml.
    /// </summary>
    private string FilePath(string portal, XmlDownloadItem row)
    {
        string[] parts = [row.RfcContribuyente, portal, row.TipoConsulta, row.EjercicioCFDI.ToString(),
            row.PeriodoCFDI.ToString(), row.TipoDeComprobante, row.UUID + ".xml"];
        if (parts.Any(Unsafe)) throw new WorkflowException("La API devolvió una ruta XML no válida.");
        // Each part has already passed Unsafe, and the prefix check below confirms that the full
        // path still lies under the root.
        var path = parts.Aggregate(root, Path.Combine);
        // Trailing separator prevents a sibling such as C:\ObleNo2 from passing the prefix check.
        var rootPrefix = Path.GetFullPath(root + Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new WorkflowException("La ruta XML salió del directorio de ObleNo.");
        return full;
    }
    /// <summary>
    /// Rejects blank values, "." and "..", invalid file-name characters and either directory
    /// separator, so no single part can leave its folder.
    /// </summary>
    private static bool Unsafe(string value) => string.IsNullOrWhiteSpace(value) || value is "." or ".."
        || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
        || value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar);
}
