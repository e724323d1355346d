/*
 * Hands a path to the Windows shell, either to open the file or to show it selected in Explorer,
 * and completes at once without waiting for the started program.
 */
using System.Diagnostics;
using ObleNo.Application.Files;

namespace ObleNo.Platform.Windows;

/// <summary>Opens a generated file with its default application or shows it selected in Explorer.</summary>
public sealed class WindowsArtifactFileActions : IArtifactFileActions
{
    public Task OpenExternalAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Disposing the Process handle does not close the application that was started.
        using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public Task RevealAsync(string path, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The path is quoted so that spaces in it survive.
        using var _ = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
