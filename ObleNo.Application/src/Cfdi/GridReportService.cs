/*
 * Exports a grid's rows to an Excel file named after the selected taxpayer. ExportAsync checks
 * access and captures the session revision, builds the workbook bytes on the thread pool through
 * IGridReportWriter, then re-checks cancellation, access and revision before handing the bytes to
 * IReportFileService to save.
 */
using ObleNo.Application.Access;

namespace ObleNo.Application.Cfdi;
public sealed class GridReportService
{
    private readonly IGridReportWriter _writer;
    private readonly IReportFileService _files;
    private readonly DesktopSession _session;
    public GridReportService(IGridReportWriter writer, IReportFileService files, DesktopSession session) { _writer = writer; _files = files; _session = session; }
    public async Task<string> ExportAsync<T>(IReadOnlyList<T> rows, IReadOnlyList<string> columns, string title, CancellationToken ct)
    {
        // Empty rows or columns are refused before any work is queued.
        _session.RequireAccess(); var taxpayer = _session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente."); var revision = _session.Revision; if (rows.Count == 0 || columns.Count == 0) throw new WorkflowException("No hay datos o columnas para exportar.");
        // A revision change while the workbook was being built cancels the export, so bytes made
        // for an earlier session state are never saved.
        var bytes = await Task.Run(() => _writer.Write(rows, columns, taxpayer, DateTime.Now, ct, title), ct); ct.ThrowIfCancellationRequested(); _session.RequireAccess(); if (revision != _session.Revision) throw new OperationCanceledException(ct);
        // Characters other than letters, digits, space, hyphen and underscore become underscores,
        // so "Efos/Presuntos" gives "Efos_Presuntos". The timestamp is read again here.
        var safe = string.Concat(title.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_')); return await _files.SaveExcelAsync($"{taxpayer.Rfc}_{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx", bytes, ct);
    }
}
