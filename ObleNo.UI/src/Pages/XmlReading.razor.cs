/*
 * Drives a page where the user picks XML vouchers, sees each one's inspection status and counts,
 * then uploads and reads the list. SelectFiles and Process both run through RunAsync, report
 * progress through UpdateProgress, and take a fresh token from NewToken. The shared request source
 * is linked to Lifetime.Token, so Cancel, Dispose or that lifetime token stop whichever request is
 * running. Process sends the whole items list and replaces it with the items the service returns.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Application.Tools;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

/// <summary>
/// Página independiente para leer comprobantes XML seleccionados.
/// </summary>
public partial class XmlReading : WorkflowComponent
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private XmlReadingService Service { get; set; } = null!;

    private IReadOnlyList<XmlReadingItem> items = [];
    private XmlReadingProgress? progress;
    private CancellationTokenSource? request;

    private int ValidCount => items.Count(x => x.CanProcess);
    /// <summary>
    /// With Total 8 and Current 3, 37.5 truncates to 37; a missing progress or a Total of 0 yields
    /// 0 and avoids dividing by zero.
    /// </summary>
    private int ProgressPercent => progress is { Total: > 0 } ? (int)Math.Clamp(progress.Current * 100d / progress.Total, 0, 100) : 0;

    /// <summary>
    /// An item that can be processed but has status "Error" counts both in its direction and among
    /// incidents.
    /// </summary>
    private IReadOnlyList<DashboardKpi> Kpis => new[]
    {
        new DashboardKpi("XML seleccionados", items.Count, "N0", "primary"),
        new DashboardKpi("Listos para procesar", ValidCount, "N0", "success"),
        new DashboardKpi("Emitidos", items.Count(x => x.CanProcess && x.Direction == "Emitidos"), "N0", "income"),
        new DashboardKpi("Recibidos", items.Count(x => x.CanProcess && x.Direction == "Recibidos"), "N0", "primary"),
        new DashboardKpi("Facturas", items.Count(x => x.CanProcess && x.Portal == "Facturas"), "N0", "warning"),
        new DashboardKpi("Con incidencias", items.Count(x => !x.CanProcess || x.Status == "Error"), "N0", "danger")
    };

    private CancellationToken NewToken()
    {
        // Cancelling the earlier source before replacing it keeps only one inspection or upload
        // running at a time.
        request?.Cancel(); request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task SelectFiles() => RunAsync(async () =>
    {
        progress = new("inspect", "Preparando selección de archivos…", 0, 0);
        var reporter = new Progress<XmlReadingProgress>(UpdateProgress);
        var selected = await Service.PickAndInspectAsync(reporter, NewToken());
        progress = null;
        // An empty selection keeps the previous items and leaves the notice unchanged.
        if (selected.Count == 0) return;
        items = selected;
        var blocked = items.Where(x => !x.CanProcess).ToArray();
        // Blocked items are grouped by status, giving a text such as "X (2); Y (1)".
        Notice = blocked.Length == 0
            ? $"Se analizaron {items.Count:N0} XML; todos están listos para cargar."
            : $"Se analizaron {items.Count:N0} XML; {ValidCount:N0} están listos y {blocked.Length:N0} no proceden: " +
              string.Join("; ", blocked.GroupBy(x => x.Status).Select(x => $"{x.Key} ({x.Count():N0})")) +
              ". Revisa el motivo en la columna Estado.";
    });

    private Task Process() => RunAsync(async () =>
    {
        progress = new("upload", "Preparando carga de XML…", 0, 0);
        var reporter = new Progress<XmlReadingProgress>(UpdateProgress);
        var result = await Service.UploadAndReadAsync(items, reporter, NewToken());
        items = result.Items;
        progress = null;
        Notice = result.Message;
    });

    /// <summary>
    /// Progress&lt;T&gt; takes a callback with no return value, so this handler is async void and
    /// forwards its exceptions to the component.
    /// </summary>
    private async void UpdateProgress(XmlReadingProgress value)
    {
        try
        {
            await InvokeAsync(() =>
            {
                progress = value;
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            await DispatchExceptionAsync(ex);
        }
    }

    private void Cancel()
    {
        // Only signals cancellation; NewToken or Dispose later disposes the source.
        request?.Cancel();
        progress = null;
        Notice = "Proceso de lectura XML cancelado.";
    }

    private Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") Navigation.NavigateTo(string.Empty);
        return Task.CompletedTask;
    }

    private static string Empty(string? value) => string.IsNullOrWhiteSpace(value) ? "Sin dato" : value;
    /// <summary>
    /// "Sin Dato" becomes "sin-dato".
    /// </summary>
    private static string StatusKey(string value) => value.ToLowerInvariant().Replace(" ", "-");

    public override void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }
}
