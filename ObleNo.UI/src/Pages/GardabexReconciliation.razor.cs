/*
 * Code-behind for a Razor page that reconciles Gardabex sales (CFDI) against accounting records
 * for a chosen year and period. On start it loads the year/period parameters that fill the
 * selectors. Picking a year clears earlier results, and picking a valid period runs the query,
 * which builds the sales and accounting summaries. Import and template download run through the
 * same RunAsync wrapper. Each operation takes its token from NewToken, which cancels whatever
 * request came before, so only the latest operation stays live.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Tools;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/herramientas/brarenor/conciliacion")]
public partial class GardabexReconciliation : Components.WorkflowComponent
{
    private enum ResultView { Sales, Accounting }

    /// <summary>
    /// Year/period pairs that have data. Import replaces this list, and the Years and Periods
    /// selectors are built from it.
    /// </summary>
    private IReadOnlyList<GardabexReconciliationParameter> parameters = [];
    private GardabexReconciliationData? data;
    private GardabexImportResult? imported;
    private CancellationTokenSource? request;
    private ResultView view;
    private IReadOnlyList<Components.GardabexAccountingSummaryItem> accountingSummary = [];
    private IReadOnlyList<Components.GardabexCfdiSummaryItem> cfdiSummary = [];
    private Components.GardabexAccountingSummaryItem? accountingDetail;
    private Components.GardabexCfdiSummaryItem? cfdiDetail;
    private int year;
    private int period;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    [Inject] private IGardabexTemplateService Templates { get; set; } = default!;
    [Inject] private GardabexReconciliationReportService Reports { get; set; } = default!;
    [Inject] private GardabexReconciliationService Service { get; set; } = default!;

    /// <summary>
    /// Drops zero or negative years, removes duplicates and sorts newest first.
    /// </summary>
    private IReadOnlyList<int> Years => parameters.Select(x => x.Ejercicio).Where(x => x > 0).Distinct().OrderByDescending(x => x).ToArray();

    /// <summary>
    /// Only periods 1 to 12 for the selected year. While no year is chosen (year is 0), this is
    /// usually empty.
    /// </summary>
    private IReadOnlyList<int> Periods => parameters.Where(x => x.Ejercicio == year).Select(x => x.Periodo).Where(x => x is >= 1 and <= 12).Distinct().OrderByDescending(x => x).ToArray();

    protected override async Task OnInitializedAsync() => await RunAsync(LoadParameters);

    private CancellationToken NewToken()
    {
        request?.Cancel();
        request?.Dispose();
        // Linked to the component's Lifetime token, so disposing the page also cancels the
        // request.
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    private async Task LoadParameters()
    {
        parameters = await Service.LoadParametersAsync(NewToken());
        // A year of 0 means nothing is selected. If the chosen year no longer appears after a
        // reload, the selection and results are reset.
        if (year != 0 && !Years.Contains(year))
        {
            year = 0;
            period = 0;
            data = null;
        }
    }

    private void ChangeYear(ChangeEventArgs e)
    {
        // An empty or non-numeric value becomes 0, which clears the selection. The period resets
        // because it belongs to the old year.
        year = int.TryParse(e.Value?.ToString(), out var selected) ? selected : 0;
        period = 0;
        ClearResults();
    }

    private async Task ChangePeriod(ChangeEventArgs e)
    {
        period = int.TryParse(e.Value?.ToString(), out var selected) ? selected : 0;
        ClearResults();
        // A query runs only when a real period is chosen. Picking the placeholder just clears the
        // results.
        if (period > 0) await Query();
    }

    private Task Query() => RunAsync(async () =>
    {
        data = await Service.QueryAsync(year, period, NewToken());
        accountingSummary = Components.GardabexReconciliationSummaryProjection.Accounting(data.lstConta);
        cfdiSummary = Components.GardabexReconciliationSummaryProjection.Cfdi(data.lstVta);
        accountingDetail = null;
        cfdiDetail = null;
        // Example: 0 sales and 40 accounting rows open the Accounting view. Any other mix,
        // including both empty, opens Sales.
        view = data.lstVta.Count == 0 && data.lstConta.Count > 0 ? ResultView.Accounting : ResultView.Sales;
        Notice = $"Conciliación cargada: {data.lstVta.Count:N0} ventas y {data.lstConta.Count:N0} registros contables.";
    });

    private Task Import() => RunAsync(async () =>
    {
        imported = await Service.PickAndImportAsync(NewToken());
        // A null result means the file picker was dismissed.
        if (imported is null) { Notice = "Importación cancelada."; return; }
        Notice = $"{imported.Message} {imported.SalesRows:N0} ventas y {imported.AccountingRows:N0} movimientos contables.";
        // Reloads the parameters so that newly imported year/period pairs show up in the
        // selectors.
        parameters = await Service.LoadParametersAsync(NewToken());
    });

    private Task DownloadTemplate() => RunAsync(async () =>
    {
        Notice = "Plantilla guardada en " + await Templates.DownloadAsync(NewToken());
    });

    private Task ExportAccounting(Components.GridExport<GardabexAccountingResultRow> _) => RunAsync(async () =>
    {
        if (data is null)
            throw new WorkflowException("Realiza una consulta primero.");

        // The grid argument is ignored. The export always uses the full accounting list from the
        // last query.
        var saved = await Reports.ExportAccountingAsync(data.lstConta, year, period, NewToken());
        Notice = saved is null ? "Exportación cancelada." : "Analítica Contabilidad / SAT guardada en " + saved;
    });

    private Task ExportAccountingDetail(Components.GridExport<GardabexAccountingResultRow> _) => RunAsync(async () =>
    {
        if (accountingDetail is null)
            throw new WorkflowException("Selecciona una integración contable.");

        var saved = await Reports.ExportAccountingAsync(accountingDetail.Rows, year, period, NewToken());
        Notice = saved is null ? "Exportación cancelada." : "Integración contable guardada en " + saved;
    });

    /// <summary>
    /// Opening one detail closes the other, so at most one is shown at a time.
    /// </summary>
    private void OpenAccountingDetail(Components.GardabexAccountingSummaryItem item) { cfdiDetail = null; accountingDetail = item; }
    private void OpenCfdiDetail(Components.GardabexCfdiSummaryItem item) { accountingDetail = null; cfdiDetail = item; }
    private void CloseAccountingDetail() => accountingDetail = null;
    private void CloseCfdiDetail() => cfdiDetail = null;

    private void ClearResults()
    {
        data = null;
        accountingDetail = null;
        cfdiDetail = null;
        accountingSummary = [];
        cfdiSummary = [];
    }

    private void Cancel() { request?.Cancel(); Notice = "Operación cancelada."; }
    /// <summary>
    /// F12 runs the query again with the current year and period. Escape goes to the site root.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) { if (e.Key == "F12") return Query(); if (e.Key == "Escape") Navigation.NavigateTo(""); return Task.CompletedTask; }

    /// <summary>
    /// Months outside 1 to 12 fall back to the "Período" label. Other months use the es-MX name,
    /// for example 3 gives "marzo".
    /// </summary>
    private static string MonthName(int month) =>
        month is < 1 or > 12
            ? "Período"
            : System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);

    public override void Dispose()
    {
        // Cancels any outstanding request before releasing state, so late results are not written
        // into a disposed page.
        request?.Cancel();
        request?.Dispose();
        request = null;
        ClearResults();
        imported = null;
        parameters = [];
        base.Dispose();
    }
}
