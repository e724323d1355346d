/*
 * Finds a CFDI file on the local machine, downloads it from the API if it is missing, and opens a
 * preview of it. Describe checks the format and every text path segment, then builds both the
 * download request and a relative path of rfc, portal, type, year, period, effect and UUID plus
 * extension. OpenAsync checks that path locally, downloads and saves the file if needed, and then
 * opens it. It reports stage messages to a workspace operation and ends that operation in the
 * finally block with an error message or null. The session revision is captured first and compared
 * again later, so a session change cancels the work.
 */
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;
using ObleNo.Application.Access;
using ObleNo.Application.Files;

namespace ObleNo.Application.Cfdi;

public sealed class DocumentService(IDocumentApiClient api, IWindowsDocumentService files, DesktopSession session, ArtifactWorkspace workspace, DocumentOpenOptions? options = null)
{
    public static (DocumentRequest Request, string Path) Describe(oVisorCfdiCancelados row, string rfc, string mac, string extension)
    {
        // The comparison is exact, so ".PDF" or "xml" is rejected.
        if (extension is not ".xml" and not ".pdf") throw new WorkflowException("Formato no permitido.");
        // Only effect "R" goes to Retenciones; any other value goes to Facturas.
        var portal = row.EfectoComprobante == "R" ? "Retenciones" : "Facturas";
        var request = new DocumentRequest(mac, rfc, portal, row.Tipo, row.Ejercicio, row.Periodo, row.UUID, extension);
        // Each text segment must be non-blank, hold no separator, colon, wildcard or reserved
        // character, not be "." or "..", not end in a dot and have no control characters, so the
        // combined path cannot leave its root. Ejercicio and Periodo are numbers and are not
        // checked.
        foreach (var part in new[] { rfc, portal, row.Tipo, row.EfectoComprobante, row.UUID })
            if (string.IsNullOrWhiteSpace(part) || part.IndexOfAny(['/', '\\', ':', '<', '>', '"', '|', '?', '*']) >= 0 || part is "." or ".." || part.EndsWith('.') || part.Any(char.IsControl)) throw new WorkflowException("El comprobante no contiene una ruta de archivo válida.");
        // Numbers are not padded, so period 3 becomes the folder "3", not "03".
        return (request, Path.Combine(rfc, portal, row.Tipo, row.Ejercicio.ToString(), row.Periodo.ToString(), row.EfectoComprobante, row.UUID + extension));
    }

    public async Task OpenAsync(oVisorCfdiCancelados row, string extension, CancellationToken ct)
    {
        session.RequireAccess();
        var taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        var revision = session.Revision;
        var (request, path) = Describe(row, taxpayer.Rfc, session.DeviceId, extension);
        var (operation, cancellation) = workspace.BeginPreparation(row.UUID + extension);
        // Without options, the default DocumentOpenOptions timeout is used.
        using var timeout = new CancellationTokenSource((options ?? new DocumentOpenOptions()).Timeout);
        // The linked token fires on caller cancellation, workspace cancellation of this operation,
        // or timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellation, timeout.Token);
        var token = linked.Token;
        string? error = null;
        try
        {
            // WaitAsync lets the token end the wait even if the file service does not react to it.
            if (!await files.ExistsAsync(path, token).WaitAsync(token))
            {
                workspace.PreparationStage(operation, extension == ".pdf" ? "Generando y descargando PDF desde ObleNo…" : "Descargando XML desde ObleNo…");
                var reply = await api.DownloadAsync(request, token).WaitAsync(token);
                token.ThrowIfCancellationRequested();
                session.RequireAccess();
                // If the session changed during the download, the reply is dropped and a
                // cancellation propagates to the caller instead of an error message being
                // recorded.
                if (revision != session.Revision) throw new OperationCanceledException(token);
                // Exito must be exactly 1 and the payload non-empty; the API's message is appended
                // when present.
                if (reply.Exito != 1 || reply.ZipXml is not { Length: > 0 }) throw new WorkflowException("La API no entregó el archivo. " + (string.IsNullOrWhiteSpace(reply.Mensaje) ? "Vuelve a intentarlo." : reply.Mensaje));
                if (extension == ".pdf" && !IsPdf(reply.ZipXml)) throw new WorkflowException("La API respondió, pero el contenido recibido no es un PDF válido.");
                workspace.PreparationStage(operation, "Guardando archivo en el equipo…");
                await files.SaveAsync(path, reply.ZipXml, token);
            }
            // These checks repeat because a file that already existed skipped the ones above, and
            // saving can take time.
            token.ThrowIfCancellationRequested();
            session.RequireAccess();
            if (revision != session.Revision) throw new OperationCanceledException(token);
            workspace.PreparationStage(operation, "Abriendo vista previa…");
            await files.OpenAsync(path, token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested && !cancellation.IsCancellationRequested) { error = "La preparación del archivo excedió el tiempo de espera. No se recibió el PDF/XML completo; puedes volver a intentarlo."; }
        catch (WorkflowException failure) { error = failure.Message; }
        catch (RemoteServiceException) { error = "La API no pudo entregar el archivo. Revisa la conexión y vuelve a intentarlo."; }
        catch (IOException) { error = "No se pudo leer o guardar el archivo local. Comprueba que no esté bloqueado por otra aplicación."; }
        finally { workspace.EndPreparation(operation, error); }
    }
    /// <summary>
    /// Looks for "%PDF-" anywhere in the first 1024 bytes, not only at offset 0; an empty array
    /// gives false.
    /// </summary>
    public static bool IsPdf(byte[] bytes) => bytes.AsSpan(0, Math.Min(bytes.Length, 1024)).IndexOf("%PDF-"u8) >= 0;
}
