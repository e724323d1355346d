/*
 * Lists nonconforming CFDI for the selected taxpayer. Filter options load first, and rows are
 * queried once the chosen filter has a year. Each load or query gets a fresh cancellation token
 * linked to the component's lifetime, so both the Cancel button and disposal can stop it.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.UI.Pages;

public partial class Nonconforming : WorkflowComponent
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private NonconformingService Service { get; set; } = null!;

    [Inject]
    private DesktopSession Session { get; set; } = null!;

    private NonconformingOptions options = new([]);
    private NonconformingFilter filter = new("", 0, 0, "Todos");
    private IReadOnlyList<oVisorCFDINoConformesGuiaSATR>? rows;
    private NonconformingFilter resultFilter = new("", 0, 0, "Todos");
    private string reportTitle = "CFDI no conformes";
    private IReadOnlyList<DashboardKpi> summary = [];
    private CancellationTokenSource? request;

    protected override async Task OnInitializedAsync()
    {
        if (Session.SelectedTaxpayer is not null)
            await Load();
    }

    /// <summary>
    /// Drops the previous source and links a new one to Lifetime.Token, so a request also ends when
    /// the component goes away.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private Task Load() =>
        RunAsync(async () =>
        {
            rows = null;
            filter = new NonconformingFilter("", 0, 0, "Todos");
            options = new NonconformingOptions([]);
            options = await Service.LoadAsync(NewRequest());
            if (options.Directions.Count == 0)
                Notice = "No hay parámetros de CFDI no conformes disponibles.";
        });

    private async Task ChangeFilter(NonconformingFilter next)
    {
        if (Busy)
            return;

        if (filter.Direction != next.Direction)
            next = next with { Year = 0, Month = 0, Effect = "Todos" };
        else if (filter.Year != next.Year)
            next = next with { Month = 0, Effect = "Todos" };
        else if (filter.Month != next.Month)
            next = next with { Effect = "Todos" };

        filter = next;
        rows = null;
        // Year 0 means no year is chosen yet, so no query is sent.
        if (filter.Year > 0)
            await Consult();
    }

    private Task Consult() =>
        RunAsync(async () =>
        {
            rows = null;
            // Takes a copy of the filter so resultFilter and the title match what was actually
            // queried, even if the filter changes during the await.
            var selected = filter;
            var loaded = await Service.QueryAsync(selected, options, NewRequest());
            resultFilter = selected;
            reportTitle = $"CFDI no conformes {selected.Direction} {selected.Year} · {(selected.Month == 0 ? "Todos" : selected.Month)} · {selected.Effect}";
            rows = loaded;
            summary = NonconformingPresentation.Summary(loaded);
        });

    private void Cancel()
    {
        request?.Cancel();
        Notice = "Consulta cancelada.";
    }

    private Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "F12")
            return Consult();
        // An empty relative URI navigates to the application's base address.
        if (e.Key == "Escape")
            Navigation.NavigateTo("");
        return Task.CompletedTask;
    }

    public override void Dispose()
    {
        // Cancels before disposing so that awaited calls using the token see the cancellation.
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }
}
