/*
 * Shows a CFDI explorer result as four tabbed grids: documents, relations, balances and payroll.
 * Column definitions are built once per row type and shared by every instance. Visible columns for
 * the documents and payroll grids are recomputed only when a different result instance arrives. On
 * every parameter update, the active tab moves off any tab that has no rows. Row-to-document
 * lookups let grid rows feed the select and open callbacks.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using CalnoTia.VisorCFDI;

namespace ObleNo.UI.Components;

public partial class CfdiExplorerResults : ComponentBase
{
    [Parameter, EditorRequired] public CfdiExplorerResult Result { get; set; } = new();
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<CfdiExplorerDocument> SelectDocument { get; set; }
    [Parameter] public EventCallback<CfdiExplorerOpenRequest> OpenDocument { get; set; }
    [Parameter] public EventCallback<GridExport<HistorialRfcComprobante>> ExportDocuments { get; set; }
    [Parameter] public EventCallback<GridExport<HistorialRfcRelacion>> ExportRelations { get; set; }
    [Parameter] public EventCallback<GridExport<HistorialRfcSaldoFactura>> ExportBalances { get; set; }
    [Parameter] public EventCallback<GridExport<HistorialRfcNomina>> ExportPayroll { get; set; }
    /// <summary>
    /// Holds the last result seen, so column visibility is recomputed only when the parent passes a
    /// different instance. Changes made inside the same instance keep the old columns.
    /// </summary>
    private CfdiExplorerResult? previousResult;
    private IReadOnlyCollection<string> payrollVisibleColumns = Array.Empty<string>();
    private IReadOnlyCollection<string> documentVisibleColumns = Array.Empty<string>();
    /// <summary>
    /// Holds a tab key from Tabs, and starts on the documents tab.
    /// </summary>
    private string active = "documents";
    private static readonly IReadOnlyList<GridColumn<HistorialRfcComprobante>> documentColumns = FiscalGridColumns.All<HistorialRfcComprobante>();
    private static readonly IReadOnlyList<GridColumn<HistorialRfcRelacion>> relationColumns = FiscalGridColumns.All<HistorialRfcRelacion>();
    private static readonly IReadOnlyList<GridColumn<HistorialRfcSaldoFactura>> balanceColumns = FiscalGridColumns.All<HistorialRfcSaldoFactura>();
    private static readonly IReadOnlyList<GridColumn<HistorialRfcNomina>> payrollColumns = FiscalGridColumns.All<HistorialRfcNomina>();
    /// <summary>
    /// Rebuilt from the current counts on each read, in the fixed order that decides which tab is
    /// chosen as the fallback.
    /// </summary>
    private IEnumerable<(string Key, string Label, int Count)> Tabs => [("documents", "Comprobantes", Result.Comprobantes.Count), ("relations", "Relaciones", Result.Relaciones.Count), ("balances", "Saldos", Result.Saldos.Count), ("payroll", "Nómina", Result.Nominas.Count)];

    protected override void OnParametersSet()
    {
        if (!ReferenceEquals(previousResult, Result))
        {
            previousResult = Result;
            // The two default lists hold the same seven names but are kept as separate arrays, one
            // for each grid's visibility call.
            string[] documentDefaults = ["UUID", "FechaCFDI", "EmisorRFC", "EmisorNombre", "ReceptorRFC", "ReceptorNombre", "EstadoComprobante"];
            string[] payrollDefaults = ["UUID", "FechaCFDI", "EmisorRFC", "EmisorNombre", "ReceptorRFC", "ReceptorNombre", "EstadoComprobante"];
            documentVisibleColumns = FiscalGridColumns.VisibleWithNonZeroAmounts(Result.Comprobantes, documentDefaults);
            payrollVisibleColumns = FiscalGridColumns.VisibleWithNonZeroAmounts(Result.Nominas, payrollDefaults);
        }
        (string Key, string Label, int Count)[] available = Tabs.ToArray();
        // A value tuple's FirstOrDefault gives (null, null, 0) when no key matches, so an unknown
        // key also counts as empty. For example, if active is "relations" with 0 relations and
        // documents has 3 rows, active becomes "documents". When every tab is empty, the null Key
        // falls back to "documents".
        if (available.FirstOrDefault(x => x.Key == active).Count == 0)
            active = available.FirstOrDefault(x => x.Count > 0).Key ?? "documents";
    }

    /// <summary>
    /// Matches a row to its document with ==. First throws InvalidOperationException when Documents
    /// has no match.
    /// </summary>
    private CfdiExplorerDocument Document(HistorialRfcComprobante row) => Result.Documents.First(x => x.Comprobante == row);
    private CfdiExplorerDocument Document(HistorialRfcNomina row) => Result.Documents.First(x => x.Nomina == row);
}
