using ObleNo.Application.Cfdi;
using ObleNo.Application.Files;

namespace ObleNo.Platform.Windows;

/// <summary>
/// Keeps CFDI documents under the document root (C:\ObleNo unless a caller names another folder)
/// at the relative paths DocumentService builds, and opens them in the artifact preview.
/// </summary>
public sealed class WindowsDocumentService(ArtifactWorkspace workspace, string root = WindowsXmlSynchronizationStore.Root) : IWindowsDocumentService
{
    public Task<bool> ExistsAsync(string relativePath, CancellationToken ct) => Task.FromResult(File.Exists(FullPath(relativePath)));

    public async Task SaveAsync(string relativePath, byte[] contents, CancellationToken ct)
    {
        var path = FullPath(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, contents, ct);
    }

    public async Task OpenAsync(string relativePath, CancellationToken ct)
    {
        var path = FullPath(relativePath);
        // A file over the preview limit is not read; the workspace shows a notice for null bytes.
        var bytes = new FileInfo(path).Length > ArtifactWorkspace.PreviewLimit ? null : await File.ReadAllBytesAsync(path, ct);
        await workspace.ShowAsync(path, bytes, ct);
    }

    private string FullPath(string relativePath) => Path.GetFullPath(Path.Combine(root, relativePath));
}
