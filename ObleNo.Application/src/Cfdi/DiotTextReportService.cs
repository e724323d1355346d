/*
 * Builds the DIOT text file for the selected taxpayer on a background task, then saves it under a
 * name made of the RFC, year, period and local timestamp.
 */
using ObleNo.Application.Access;
using ObleNo.Contracts;
using System.Globalization;

namespace ObleNo.Application.Cfdi;

public sealed class DiotTextReportService(DiotTextWriter writer, IDiotTextFileService files, DesktopSession session)
{
    public async Task<string> ExportAsync(DiotResult result, CancellationToken ct)
    {
        session.RequireAccess();
        Taxpayer taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        // The revision is captured before writing and compared afterwards, so output built while
        // the session moved on is thrown away as cancelled.
        long revision = session.Revision;
        byte[] buffer = await Task.Run(() => writer.Write(result.Rows, ct), ct);
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision)
            throw new OperationCanceledException("El contribuyente cambió durante la generación de la DIOT.", ct);

        // Period 0 names the whole year "Ejercicio"; any other period is zero-padded, so 3 becomes
        // "03".
        string periodName = result.Period == 0 ? "Ejercicio" : result.Period.ToString("00", CultureInfo.InvariantCulture);
        string file = $"{taxpayer.Rfc}_DIOT_{result.Year}_{periodName}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
        return await files.SaveTextAsync(file, buffer, ct);
    }
}
