/*
 * Checks an XML organizing request for the selected taxpayer and hands it to the store, returning
 * the store's file counts. A folder picker helper lets the caller fill in the three folder paths
 * first.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Files;

namespace ObleNo.Application.Tools;

public sealed record XmlOrganizerRequest(string Source, string Validation, string Destination);

public sealed record XmlOrganizerResult(int SourceFiles, int ExistingFiles, int PendingFiles, int CopiedFiles);

public sealed class XmlOrganizerService(
    IFolderPickerService picker,
    IXmlOrganizerStore store,
    DesktopSession session)
{
    public Task<string?> PickFolderAsync(CancellationToken ct) => picker.PickAsync(ct);

    public async Task<XmlOrganizerResult> OrganizeAsync(XmlOrganizerRequest request, CancellationToken ct)
    {
        session.RequireAccess();
        if (session.SelectedTaxpayer is null) throw new WorkflowException("Selecciona un contribuyente.");
        // Each of the three folders must be non-blank. Null, empty and whitespace paths are
        // rejected in the order source, validation, destination.
        if (string.IsNullOrWhiteSpace(request.Source)) throw new WorkflowException("Debes seleccionar una carpeta de archivos de origen.");
        if (string.IsNullOrWhiteSpace(request.Validation)) throw new WorkflowException("Debes seleccionar una carpeta para validar.");
        if (string.IsNullOrWhiteSpace(request.Destination)) throw new WorkflowException("Debes seleccionar una carpeta de destino.");

        var revision = session.Revision;
        var result = await store.OrganizeAsync(request, ct);
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // The result is returned only if the revision taken before the store call is unchanged.
        // Otherwise the call reports cancellation, even though the store call has already
        // completed.
        if (session.Revision != revision) throw new OperationCanceledException(ct);
        return result;
    }
}
