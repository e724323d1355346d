using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Files;

namespace ObleNo.Desktop;

/// <summary>
/// Save dialog for the Excel and DIOT text reports, shown on the UI dispatcher; the bytes are
/// written to the chosen path and the report panel is told of it. Null when the dialog is
/// dismissed.
/// </summary>
public sealed class WindowsReportFileService(ArtifactWorkspace artifacts) : IReportFileService, IDiotTextFileService
{
    public Task<string?> SaveExcelAsync(string suggestedName, byte[] data, CancellationToken ct) =>
        SaveAsync(suggestedName, data, "Libro de Excel (*.xlsx)|*.xlsx", ct);

    public Task<string?> SaveTextAsync(string suggestedName, byte[] data, CancellationToken ct) =>
        SaveAsync(suggestedName, data, "Archivo de texto (*.txt)|*.txt", ct);

    private async Task<string?> SaveAsync(string suggestedName, byte[] data, string filter, CancellationToken ct)
    {
        var path = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var dialog = new SaveFileDialog { FileName = suggestedName, Filter = filter, OverwritePrompt = true };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }, DispatcherPriority.Normal, ct).Task;
        if (path is null) return null;
        await File.WriteAllBytesAsync(path, data, ct);
        artifacts.ReportSaved(path);
        return path;
    }
}
