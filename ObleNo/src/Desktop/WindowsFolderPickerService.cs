using System.Windows.Threading;
using Microsoft.Win32;
using ObleNo.Application.Files;

namespace ObleNo.Desktop;

/// <summary>Folder dialog shown on the UI dispatcher; null when it is cancelled.</summary>
public sealed class WindowsFolderPickerService(Dispatcher dispatcher) : IFolderPickerService
{
    public Task<string> PickAsync(CancellationToken cancellationToken = default) => dispatcher.InvokeAsync<string>(() =>
    {
        var dialog = new OpenFolderDialog { Title = "Seleccione la carpeta" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }, DispatcherPriority.Normal, cancellationToken).Task;
}
