/*
 * Drives the desktop flow for SAT metadata: pick a TXT file, parse it for the selected taxpayer,
 * then upload it. Each public method captures the device id, taxpayer RFC and session revision
 * first. After its awaited work it calls `ValidateContext`, so a session change in between turns
 * into an `OperationCanceledException`. A weak table records which RFC each parsed document was
 * read for, and `UploadAsync` refuses a document read for a different taxpayer.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Files;
using ObleNo.Contracts;
using System.Runtime.CompilerServices;

namespace ObleNo.Application.Tools;

public sealed class SatMetadataService
{
    private readonly ISatMetadataApiClient api;
    private readonly DesktopSession session;
    private readonly IFilePickerService picker;
    private readonly IFileService files;
    /// <summary>
    /// Weakly keyed, so recording a document here does not keep it alive; an entry disappears once
    /// its document is collected.
    /// </summary>
    private readonly ConditionalWeakTable<SatMetadataDocument, string> parsedFor = new();

    public SatMetadataService(
        ISatMetadataApiClient api,
        DesktopSession session,
        IFilePickerService picker,
        IFileService files)
    {
        this.api = api;
        this.session = session;
        this.picker = picker;
        this.files = files;
    }

    public async Task<SatMetadataDocument?> PickAndReadAsync(CancellationToken ct)
    {
        // Context is captured before the dialog opens, so a taxpayer or revision change while
        // picking or parsing is caught by the check after parsing.
        var context = Context();
        var path = await picker.PickAsync(new FilePickerRequest(
            "Seleccione el archivo correspondiente a Metadata SAT",
            "Metadata SAT (*.txt)|*.txt|Todos los archivos (*.*)|*.*"), ct);

        // A null path means the dialog returned no file; the method returns null instead of
        // throwing.
        if (path is null)
        {
            return null;
        }

        var file = await files.GetInfoAsync(path, ct);

        if (!Path.GetExtension(file.FullPath).Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            throw new WorkflowException("Selecciona un archivo TXT de metadata del SAT.");
        }

        // The parser leaves this stream open, so it is disposed in the finally block below.
        var stream = await files.OpenReadAsync(file.FullPath, ct);

        try
        {
            var document = await SatMetadataParser.ParseAsync(stream, file, context.TaxpayerRfc, ct);
            ValidateContext(context.Revision, ct);
            if (document is not null)
            {
                // AddOrUpdate overwrites the recorded RFC if the same document instance is read
                // again.
                parsedFor.AddOrUpdate(document, context.TaxpayerRfc);
            }
            return document;
        }
        finally
        {
            if (stream is not null)
            {
                await stream.DisposeAsync();
            }
        }
    }

    public async Task<string> UploadAsync(SatMetadataDocument document, CancellationToken ct)
    {
        var context = Context();

        // Documents absent from the table pass without this check; the comparison uses ordinal,
        // case-sensitive string equality.
        if (parsedFor.TryGetValue(document, out var parsedRfc) && parsedRfc != context.TaxpayerRfc)
        {
            throw new WorkflowException("El archivo se leyó para otro contribuyente; vuelve a seleccionarlo.");
        }

        var reply = await api.UploadAsync(new SatMetadataUploadRequest(
            context.Mac,
            context.TaxpayerRfc,
            document.Direction,
            document.Rows.ToList()), ct);
        
        // The check runs before the reply is examined, so a session change discards even a
        // successful reply by throwing cancellation.
        ValidateContext(context.Revision, ct);

        if (reply.Exito != APISTATUS.OK)
        {
            throw new WorkflowException(string.IsNullOrWhiteSpace(reply.Mensaje)
                ? "La API no pudo procesar la metadata SAT."
                : reply.Mensaje);
        }

        return string.IsNullOrWhiteSpace(reply.Mensaje) ? "Proceso concluido con éxito." : reply.Mensaje;
    }

    private (string Mac, string TaxpayerRfc, long Revision) Context()
    {
        session.RequireAccess();

        string? taxpayerRfc = session.SelectedTaxpayer?.Rfc;

        if (taxpayerRfc is null)
        {
            throw new WorkflowException("Selecciona un contribuyente.");
        }

        // The revision captured here is the value later compared by `ValidateContext`.
        return (session.DeviceId, taxpayerRfc, session.Revision);
    }

    private void ValidateContext(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();

        // A changed revision is surfaced as cancellation rather than as a `WorkflowException`.
        if (session.Revision != revision)
        {
            throw new OperationCanceledException(ct);
        }
    }
}
