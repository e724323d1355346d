/*
 * Keeps the desktop state for previewing PDF and XML artifacts, tracking a document being prepared
 * and announcing a saved report, and raises Changed after each state change. A preparation runs as
 * BeginPreparation (which hands out an id and a cancellation token), then any number of
 * PreparationStage calls, then EndPreparation; calls carrying a replaced id are ignored. ShowAsync
 * builds the preview, parsing XML on a worker through ParseXml, and drops the result if the
 * session revision moved meanwhile. The first access-checked call subscribes Clear to
 * session.Changed, so any session change wipes all state until Dispose unsubscribes.
 */
using System.Xml;
using System.Xml.Linq;
using ObleNo.Application.Access;

namespace ObleNo.Application.Files;

public static class ArtifactFilePolicy
{
    /// <summary>
    /// The extension check ignores case, so "A.PDF" passes; a path with no extension returns false.
    /// </summary>
    public static bool IsSupported(string path) => Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".pdf" or ".xml" or ".txt";
}

public sealed record XmlPreviewNode(string Name, string Attributes, string Text, IReadOnlyList<XmlPreviewNode> Children);
public sealed record ArtifactPreview(Guid Id, string Path, string Extension, byte[]? Pdf, XmlPreviewNode? Xml, string? Notice);
public sealed record DocumentPreparation(Guid Id, string Name, string Message, bool Busy = true);

public sealed class ArtifactWorkspace : IDisposable
{
    DesktopSession session;
    /// <summary>
    /// 20 MiB, used both as the byte cap for showing a preview and as the character cap for the XML
    /// reader.
    /// </summary>
    public const int PreviewLimit = 20 * 1024 * 1024;
    public ArtifactPreview? Preview { get; private set; }
    public DocumentPreparation? Preparation { get; private set; }
    public string? ReportPath { get; private set; }
    public string? ReportNotice { get; private set; }
    CancellationTokenSource? preparing;
    Guid preparationId;
    bool subscribed;
    public ArtifactWorkspace(DesktopSession session) => this.session = session;
    public event Action? Changed;

    public (Guid Id, CancellationToken Token) BeginPreparation(string name)
    {
        session.RequireAccess(); Subscribe();
        // The earlier token is cancelled before its source is disposed, so a worker still holding
        // it sees cancellation.
        CancelPreparation(); preparing?.Dispose();
        preparing = new CancellationTokenSource(); preparationId = Guid.NewGuid(); Preview = null;
        Preparation = new(preparationId, name, "Buscando archivo en el equipo…"); Changed?.Invoke();
        return (preparationId, preparing.Token);
    }
    public void PreparationStage(Guid id, string message)
    {
        // Stages from a preparation that was replaced, cancelled or cleared are dropped.
        if (Preparation?.Id != id) return;
        Preparation = Preparation with { Message = message }; Changed?.Invoke();
    }
    public void EndPreparation(Guid id, string? error = null)
    {
        if (id != preparationId) return;
        preparing?.Dispose(); preparing = null;
        // Success removes the banner; an error keeps it visible with Busy false. If the
        // preparation was already cleared, it stays null even with an error.
        Preparation = Preparation is null || error is null ? null : Preparation with { Message = error, Busy = false };
        Changed?.Invoke();
    }
    public void CancelPreparation() { preparing?.Cancel(); Preparation = null; Changed?.Invoke(); }
    void Subscribe() { if (!subscribed) { session.Changed += Clear; subscribed = true; } }
    public void ReportSaved(string path, string? notice = null)
    {
        session.RequireAccess(); Subscribe();
        ReportPath = path; ReportNotice = notice; Changed?.Invoke();
    }
    public async Task ShowAsync(string path, byte[]? bytes, CancellationToken ct)
    {
        session.RequireAccess(); Subscribe();
        var revision = session.Revision;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Only XML and PDF can be previewed, a narrower set than ArtifactFilePolicy accepts.
        if (extension is not (".xml" or ".pdf")) throw new WorkflowException("Formato de vista previa no permitido.");
        XmlPreviewNode? xml = null; string? notice = null;
        // Missing bytes get the same notice as an oversized file.
        if (bytes is null || bytes.Length > PreviewLimit)
            notice = "Este archivo supera el límite de vista previa de 20 MB. Puedes abrirlo con la aplicación predeterminada.";
        else if (extension == ".xml")
            try { xml = await Task.Run(() => ParseXml(bytes, ct), ct); }
            catch (XmlException) { notice = "No se pudo interpretar este archivo como XML. El archivo original permanece intacto."; }
        ct.ThrowIfCancellationRequested(); session.RequireAccess();
        // If the session changed while parsing, the preview would belong to the old session, so it
        // is discarded as a cancellation.
        if (revision != session.Revision) throw new OperationCanceledException(ct);
        // PDF bytes are kept only when no notice was set; XML previews carry the parsed tree
        // instead.
        Preview = new(Guid.NewGuid(), path, extension, extension == ".pdf" && notice is null ? bytes : null, xml, notice);
        Changed?.Invoke();
    }
    public void ClosePreview() { Preview = null; Changed?.Invoke(); }
    public void DismissReport() { ReportPath = null; ReportNotice = null; Changed?.Invoke(); }
    void Clear() { preparing?.Cancel(); Preparation = null; Preview = null; ReportPath = null; ReportNotice = null; Changed?.Invoke(); }
    public void Dispose() { if (subscribed) session.Changed -= Clear; preparing?.Cancel(); preparing?.Dispose(); }

    public static XmlPreviewNode ParseXml(byte[] bytes, CancellationToken ct)
    {
        using var stream = new MemoryStream(bytes);
        // With DTDs prohibited and no resolver, no external content is fetched; documents past the
        // character cap fail with XmlException, which ShowAsync turns into a notice.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = PreviewLimit };
        using var reader = XmlReader.Create(stream, settings);
        var document = XDocument.Load(reader, LoadOptions.None);
        var count = 0;
        return Convert(document.Root ?? throw new XmlException("XML sin raíz."), 0);
        XmlPreviewNode Convert(XElement element, int depth)
        {
            ct.ThrowIfCancellationRequested();
            // Example: a 50,001st element, or an element 129 levels below the root (root is depth
            // 0), aborts the preview.
            if (++count > 50000 || depth > 128) throw new XmlException("Estructura XML demasiado extensa para vista previa.");
            var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
            return new(string.IsNullOrEmpty(prefix) ? element.Name.LocalName : prefix + ":" + element.Name.LocalName,
                string.Join(" ", element.Attributes().Select(x => x.ToString())),
                string.Concat(element.Nodes().OfType<XText>().Select(x => x.Value)),
                element.Elements().Select(x => Convert(x, depth + 1)).ToArray());
        }
    }
    /// <summary>
    /// A node matches if its name, attribute text or direct text contains the search ignoring case,
    /// or if any descendant matches.
    /// </summary>
    public static bool Matches(XmlPreviewNode node, string search) =>
        node.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || node.Attributes.Contains(search, StringComparison.OrdinalIgnoreCase) ||
        node.Text.Contains(search, StringComparison.OrdinalIgnoreCase) || node.Children.Any(x => Matches(x, search));
}

public sealed record FilePickerRequest(string Title, string Filter);
