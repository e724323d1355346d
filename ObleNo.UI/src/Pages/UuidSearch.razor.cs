/*
 * Backs a routed search page that looks up CFDI data either by one UUID or by an RFC over a date
 * range, through the injected explorer service. Consult cancels any earlier query, runs a new one
 * linked to the component lifetime and stores the result. The static helpers turn that result into
 * KPIs, a title and a risk list. The selected and riskOpen fields drive the detail and risk
 * panels. Exports and document opening run through RunAsync and report back through Notice.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using System.ComponentModel.DataAnnotations;

namespace ObleNo.UI.Pages;

[Route("/buscar")]
public partial class UuidSearch : WorkflowComponent
{
    [Inject] private GridReportService Reports { get; set; } = default!;
    [Inject] private DocumentService Documents { get; set; } = default!;
    [Inject] private CfdiExplorerService Explorer { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    private readonly SearchInput input = new();
    private CfdiExplorerSearchMode mode;
    private CfdiExplorerResult? result;
    private CfdiExplorerDocument? selected;
    private bool riskOpen;
    private CancellationTokenSource? request;
    private string InputLabel => mode == CfdiExplorerSearchMode.Uuid ? "UUID del comprobante" : "RFC emisor o receptor";
    private string Placeholder => mode == CfdiExplorerSearchMode.Uuid
        ? "Ejemplo: 12345678-1234-1234-1234-123456789012"
        : "Ejemplo: XAXX010101000";
    private string InputHelp => mode == CfdiExplorerSearchMode.Uuid
        ? "Consulta comprobantes y nómina asociados al folio fiscal."
        : "Consulta comprobantes, relaciones, saldos y nómina del período.";

    private void ChangeMode(CfdiExplorerSearchMode value)
    {
        // Picking the mode already in use returns early, so the current result and any open panels
        // stay as they are.
        if (mode == value)
        {
            return;
        }
        // Switching mode clears the result, the selection, the risk panel and the notice, so
        // nothing from the previous search is shown under the other mode's labels.
        mode = value;
        selected = null;
        riskOpen = false;
        result = null;
        Notice = null;
    }

    private Task Consult() => RunAsync(async () =>
    {
        // The previous token source is cancelled before it is replaced, which signals any search
        // still running to stop. The new source is linked to Lifetime.Token, so the query also
        // ends when the component goes away.
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        selected = null;
        result = await Explorer.SearchAsync(
            mode,
            input.Text,
            input.From,
            input.To,
            request.Token);
        // A count of 0 gives the no-match message; any other count is formatted with N0 in the
        // success message.
        Notice = result.UniqueCfdi == 0
            ? "La consulta terminó sin información fiscal coincidente."
            : $"Se localizaron {result.UniqueCfdi:N0} CFDI y sus datos relacionados.";
    });

    private static IReadOnlyList<DashboardKpi> Metrics(CfdiExplorerResult value)
    {
        var items = new List<DashboardKpi>
        {
            new("CFDI localizados", value.UniqueCfdi, "N0", "primary",
                value.Mode == CfdiExplorerSearchMode.Uuid ? "Coincidencias del UUID" : "Historial de la contraparte"),
            new("Emitidos", value.Issued, "N0", "issued", "Comprobantes emitidos"),
            new("Recibidos", value.Received, "N0", "received", "Comprobantes recibidos"),
            new("Importe localizado", value.Amount, "C2", "income", "Suma de comprobantes")
        };
        // Only RFC searches add the outstanding-balance KPI, so UUID results show four cards and
        // RFC results show five.
        if (value.Mode == CfdiExplorerSearchMode.Rfc)
        {
            items.Add(new DashboardKpi(
                "Saldo pendiente",
                value.Outstanding, "C2", "warning", "Saldo de facturas del período"));
        }
        return items;
    }

    private static DashboardKpi RiskMetric(CfdiExplorerResult value) => new(
        "Riesgos fiscales", value.Risks, "N0", "danger", "Comprobantes con señal de riesgo");

    /// <summary>
    /// Keeps documents whose Risk is not blank, then merges rows with the same UUID regardless of
    /// case, keeping the first one. For example, flagged rows "aB", "AB" and "cd" give two entries.
    /// </summary>
    private static IReadOnlyList<CfdiExplorerDocument> RiskDocuments(CfdiExplorerResult value) => value.Documents
        .Where(x => !string.IsNullOrWhiteSpace(x.Risk))
        .GroupBy(x => x.Uuid, StringComparer.OrdinalIgnoreCase)
        .Select(x => x.First())
        .ToArray();

    private static string ResultTitle(CfdiExplorerResult value) => value.Mode == CfdiExplorerSearchMode.Uuid
        ? "UUID · " + value.Query
        : $"RFC · {value.Query} · {value.From:dd/MM/yyyy} al {value.To:dd/MM/yyyy}";
    /// <summary>
    /// This only signals the token; the source is disposed on the next Consult or in Dispose.
    /// </summary>
    private void Cancel() => request?.Cancel();

    private void ShowDetail(CfdiExplorerDocument row) => selected = row;

    private void CloseDetail() => selected = null;

    private void ShowRisks() => riskOpen = true;
    private void CloseRisks()
    {
        // Closing the risk panel also clears any selected document detail.
        riskOpen = false;
        selected = null;
    }
    /// <summary>
    /// The document row gets the selected taxpayer's RFC, or "" when no taxpayer is selected. The
    /// call uses Lifetime.Token rather than the search token, so cancelling a search does not stop
    /// an open in progress.
    /// </summary>
    private Task Open(CfdiExplorerOpenRequest request) => RunAsync(() =>
        Documents.OpenAsync(
            request.Document.ToDocumentRow(Session.SelectedTaxpayer?.Rfc ?? ""),
            request.Pdf ? ".pdf" : ".xml",
            Lifetime.Token));

    private Task ExportDocuments(GridExport<CalnoTia.VisorCFDI.HistorialRfcComprobante> data)
        => ExportGrid(data, "Explorador CFDI - Comprobantes");

    private Task ExportRelations(GridExport<CalnoTia.VisorCFDI.HistorialRfcRelacion> data)
        => ExportGrid(data, "Explorador CFDI - Relaciones");

    private Task ExportBalances(GridExport<CalnoTia.VisorCFDI.HistorialRfcSaldoFactura> data)
        => ExportGrid(data, "Explorador CFDI - Saldos");

    private Task ExportPayroll(GridExport<CalnoTia.VisorCFDI.HistorialRfcNomina> data)
        => ExportGrid(data, "Explorador CFDI - Nomina");

    private Task ExportRisks(GridExport<CfdiExplorerDocument> data)
        => ExportGrid(data, "Explorador CFDI - Riesgos fiscales");

    private Task ExportGrid<T>(GridExport<T> data, string title) => RunAsync(async () =>
    {
        var path = await Reports.ExportAsync(
            data.Rows,
            data.Columns,
            title,
            Lifetime.Token);
        // A null path from the export service is reported as a cancelled export.
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    /// <summary>
    /// F12 runs Consult; any other key does nothing.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e)
        => e.Key == "F12" ? Consult() : Task.CompletedTask;

    public override void Dispose()
    {
        // The search token source is cancelled and disposed before base disposal.
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    private sealed class SearchInput
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// The default range runs from January 1 of the current year through today.
        /// </summary>
        public DateTime From { get; set; } = new(DateTime.Today.Year, 1, 1);
        public DateTime To { get; set; } = DateTime.Today;
    }
}
