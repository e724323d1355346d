using System.Windows.Threading;
using Microsoft.Win32;
using ObleNo.Application.Files;

namespace ObleNo.Desktop;

/// <summary>
/// Open dialog for one or several files, shown on the UI dispatcher. Null, or an empty list, when
/// the dialog is cancelled.
/// </summary>
public sealed class WindowsFilePickerService(Dispatcher dispatcher) : IFilePickerService, IMultipleFilePickerService
{
    public async Task<string> PickAsync(FilePickerRequest request, CancellationToken cancellationToken = default) =>
        (await ShowAsync(request, false, cancellationToken)).FirstOrDefault();

    public Task<IReadOnlyList<string>> PickManyAsync(FilePickerRequest request, CancellationToken cancellationToken = default) =>
        ShowAsync(request, true, cancellationToken);

    private Task<IReadOnlyList<string>> ShowAsync(FilePickerRequest request, bool multiple, CancellationToken ct) => dispatcher.InvokeAsync<IReadOnlyList<string>>(() =>
    {
        var dialog = new OpenFileDialog { Title = request.Title, Filter = request.Filter, Multiselect = multiple };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }, DispatcherPriority.Normal, ct).Task;
}
