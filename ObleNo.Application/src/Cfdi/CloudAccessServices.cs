/*
 * Two services that each capture the session revision, run one awaited step, then recheck access
 * and the revision before using the result. Searching sends the device id, the selected taxpayer's
 * RFC and free text to the API and returns the matching rows. Exporting has a writer produce bytes
 * on the thread pool and saves them under a name built from the RFC, the title and a timestamp.
 */
using System.Text.Json.Serialization;
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>Busca en la nube la vigencia SAT de UUID importados, manuales o pendientes.</summary>
public sealed class UuidSearchService(ICfdiApiClient api, Access.DesktopSession session)
{
    public async Task<IReadOnlyList<oVisorCfdiCancelados>> SearchAsync(string text, CancellationToken ct)
    {
        Access.LicenseAccessPolicy.RequireCloud(session, "Explorador CFDI");
        var taxpayer = session.SelectedTaxpayer ?? throw new Access.WorkflowException("Selecciona un contribuyente de tu catálogo para continuar.");
        // The revision is read before the call so the next line can detect a session or taxpayer
        // change made while awaiting.
        var revision = session.Revision; var reply = await api.SearchUuidAsync(new(session.DeviceId, taxpayer.Rfc, text), ct); ct.ThrowIfCancellationRequested(); session.RequireAccess();
        if (revision != session.Revision) throw new OperationCanceledException("El contexto de la consulta cambió.", ct);
        if (reply.Exito != APISTATUS.OK) throw new Access.WorkflowException("La API no pudo completar la búsqueda. Verifica tu licencia e intenta nuevamente.");
        // A null Dato on a successful reply yields an empty list instead of null.
        return reply.Dato ?? [];
    }
}

/// <summary>Exporta el resultado filtrado. La API genera y valida; el wrapper escribe en la ruta elegida.</summary>
public sealed class UuidReportService(IUuidReportWriter writer, IReportFileService files, Access.DesktopSession session)
{
    public async Task<string> ExportAsync(IReadOnlyList<oVisorCfdiCancelados> rows, IReadOnlyList<string> columns, CancellationToken ct, string title = "Busqueda")
    {
        session.RequireAccess(); var taxpayer = session.SelectedTaxpayer ?? throw new Access.WorkflowException("Selecciona un contribuyente.");
        // Empty rows or empty columns are rejected before any work is started.
        var revision = session.Revision; if (rows.Count == 0 || columns.Count == 0) throw new Access.WorkflowException("No hay datos o columnas para exportar.");
        var bytes = await Task.Run(() => writer.Write(rows, columns, taxpayer, DateTime.Now, ct, title), ct); ct.ThrowIfCancellationRequested(); session.RequireAccess();
        if (revision != session.Revision) throw new OperationCanceledException(ct);
        // Characters other than letters, digits, space, hyphen and underscore become underscores,
        // so "IVA/2:A" gives "IVA_2_A".
        var safe = string.Concat(title.Select(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' ? c : '_'));
        return await files.SaveExcelAsync($"{taxpayer.Rfc}_{safe}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx", bytes, ct);
    }
}
