/*
 * Lets a desktop user pick XML files and checks each one as a SAT CFDI or Retenciones document for
 * the selected taxpayer RFC. It then uploads the valid files and asks the API to read them, one
 * request per group. PickAndInspectAsync runs InspectAsync and InspectDocument on every path and
 * flags repeated UUIDs. UploadAndReadAsync takes those items, inspects each file again, uploads
 * its bytes, then calls ProcessAsync once for each (Direction, Portal) group that had an upload.
 * Both public flows capture the session revision through Context and check it again through
 * ValidateContext, and rejected or failed items are summarised in a warning alert.
 */
using System.Xml;
using System.Xml.Linq;
using ObleNo.Application.Access;
using ObleNo.Application.Downloads;
using ObleNo.Application.Files;
using ObleNo.Application.Notifications;
using ObleNo.Contracts;

namespace ObleNo.Application.Tools;

public sealed class XmlReadingService(
    ISatDownloadApiClient api,
    DesktopSession session,
    IMultipleFilePickerService picker,
    IFileService files,
    OperationalAlertPublisher alerts)
{
    /// <summary>
    /// 5 MiB is 5,242,880 bytes. InspectAsync and ReadBytesAsync both reject zero-length files and
    /// files above this, which also keeps the (int) cast in ReadBytesAsync in range.
    /// </summary>
    private const long MaximumFileSize = 5 * 1024 * 1024;

    /// <summary>
    /// Returns one item per picked path, in picker order, including invalid and duplicate ones.
    /// Only items with CanProcess true are uploaded later by UploadAndReadAsync.
    /// </summary>
    public async Task<IReadOnlyList<XmlReadingItem>> PickAndInspectAsync(IProgress<XmlReadingProgress>? progress, CancellationToken ct)
    {
        // Context runs before the picker opens, so a missing taxpayer fails before the user
        // chooses anything; the captured revision is compared after the loop.
        var context = Context();
        var paths = await picker.PickManyAsync(new FilePickerRequest("Seleccione los XML que desea cargar y leer", "Archivos XML (*.xml)|*.xml|Todos los archivos (*.*)|*.*"), ct);
        if (paths.Count == 0) return [];
        // Above 2000 paths the whole selection is refused before any file is opened.
        if (paths.Count > 2000) throw new WorkflowException("Selecciona un máximo de 2,000 XML por operación.");
        var output = new List<XmlReadingItem>(paths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < paths.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new XmlReadingProgress("inspect", "Analizando " + Path.GetFileName(paths[index]), index + 1, paths.Count));
            XmlReadingItem item;
            // Cancellation is rethrown. Any other exception, such as an XmlException from
            // malformed XML or a prohibited DTD, becomes an "XML inválido" item carrying the
            // exception message, so one bad file does not stop the rest.
            try { item = await InspectAsync(paths[index], context.TaxpayerRfc, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { item = Invalid(paths[index], Path.GetFileName(paths[index]), "XML inválido", exception.Message); }
            // Only processable items enter the set, so the first file with a given UUID is kept
            // and later ones become "Duplicado". UUIDs are already upper-cased by InspectDocument,
            // and the set also ignores case.
            if (item.CanProcess && !seen.Add(item.Uuid)) item = item with { CanProcess = false, Status = "Duplicado", Message = "El UUID ya está incluido en esta selección." };
            output.Add(item);
        }
        // If the session revision changed during inspection, this throws
        // OperationCanceledException instead of returning items checked against the earlier
        // context.
        ValidateContext(context.Revision, ct);
        // PublishRejectedAsync returns without publishing when nothing was rejected.
        await PublishRejectedAsync(output.Where(x => !x.CanProcess).ToArray(), context.TaxpayerRfc, "XML rechazados durante la validación", ct);
        return output;
    }

    /// <summary>
    /// Results are keyed by path ignoring case, so two source items with paths that differ only in
    /// case make ToDictionary throw.
    /// </summary>
    public async Task<XmlReadingResult> UploadAndReadAsync(IReadOnlyList<XmlReadingItem> source, IProgress<XmlReadingProgress>? progress, CancellationToken ct)
    {
        var context = Context();
        var valid = source.Where(x => x.CanProcess).ToArray();
        if (valid.Length == 0) throw new WorkflowException("No existen XML válidos para cargar.");
        var results = source.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        var uploaded = 0;
        var processedGroups = 0;
        var position = 0;
        // Example: three Facturas·Emitidos files and two Facturas·Recibidos files form two groups
        // and lead to two ProcessAsync calls.
        foreach (var group in valid.GroupBy(x => (x.Direction, x.Portal)))
        {
            var groupUploads = 0;
            foreach (var selected in group)
            {
                ct.ThrowIfCancellationRequested();
                // position runs across all groups, so the last upload reports valid.Length of
                // valid.Length.
                progress?.Report(new XmlReadingProgress("upload", "Cargando " + selected.FileName + " como " + group.Key.Direction, ++position, valid.Length));
                try
                {
                    // The file is inspected again and must still be processable, with the same
                    // UUID, direction and portal. Otherwise the throw below records "Error" for
                    // this file only.
                    var current = await InspectAsync(selected.Path, context.TaxpayerRfc, ct);
                    if (!current.CanProcess || !current.Uuid.Equals(selected.Uuid, StringComparison.OrdinalIgnoreCase) || current.Direction != group.Key.Direction || current.Portal != group.Key.Portal)
                        throw new WorkflowException("El archivo cambió después de seleccionarlo o ya no corresponde al grupo detectado.");
                    // ReadBytesAsync repeats the size check on the file as it is now.
                    var bytes = await ReadBytesAsync(selected.Path, ct);
                    await api.UploadAsync(selected.Uuid, context.TaxpayerRfc, group.Key.Direction, group.Key.Portal, bytes, ct);
                    uploaded++;
                    groupUploads++;
                    results[selected.Path] = selected with { Status = "Cargado", Message = "XML enviado a ObleNo." };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { results[selected.Path] = selected with { Status = "Error", Message = exception.Message }; }
            }
            // A group whose uploads all failed is not sent for processing.
            if (groupUploads == 0) continue;
            progress?.Report(new XmlReadingProgress("process", $"Leyendo {group.Key.Portal} · {group.Key.Direction} en ObleNo", position, valid.Length));
            try
            {
                // Waits two seconds before the process request; the wait also ends early on
                // cancellation.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                var process = await api.ProcessAsync(new SatProcessRequest(context.DeviceId, context.TaxpayerRfc, group.Key.Direction, group.Key.Portal), ct);
                // Any status other than APISTATUS.OK fails the whole group. The API message is
                // used when it is not blank, and a generic message otherwise.
                if (process.Exito != APISTATUS.OK) throw new WorkflowException(string.IsNullOrWhiteSpace(process.Mensaje) ? $"Los XML de {group.Key.Portal} · {group.Key.Direction} se cargaron, pero la API no confirmó su lectura." : process.Mensaje);
                processedGroups++;
                // Only items still marked "Cargado" are promoted, so per-file upload errors in the
                // same group keep their own messages.
                foreach (var item in group.Where(x => results[x.Path].Status == "Cargado")) results[item.Path] = results[item.Path] with { Status = "Procesado", Message = "XML cargado y leído correctamente." };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                // Files that uploaded but whose group read failed become "Error" and are counted
                // in errors below.
                foreach (var item in group.Where(x => results[x.Path].Status == "Cargado"))
                    results[item.Path] = results[item.Path] with { Status = "Error", Message = "El XML se cargó, pero la lectura del grupo no fue confirmada: " + exception.Message };
            }
        }
        ValidateContext(context.Revision, ct);
        // Restores source order, with each item replaced by its updated result.
        var ordered = source.Select(x => results[x.Path]).ToArray();
        // Only CanProcess items are counted. Items rejected during inspection keep CanProcess
        // false and were already reported by PickAndInspectAsync.
        var errors = ordered.Count(x => x.CanProcess && x.Status == "Error");
        var message = $"Proceso concluido: {uploaded:N0} XML cargados en {processedGroups:N0} grupos.";
        if (errors > 0) message += $" {errors:N0} archivos presentaron errores y no detuvieron los demás grupos.";
        if (errors > 0) await PublishRejectedAsync(ordered.Where(x => x.CanProcess && x.Status == "Error").ToArray(), context.TaxpayerRfc, "XML no procesados", ct);
        return new XmlReadingResult(source.Count, valid.Length, uploaded, processedGroups, ordered, message);
    }

    /// <summary>
    /// The size is checked before the file is opened. The reader prohibits DTDs and has no
    /// resolver, so a document with a DTD throws XmlException, which the callers turn into an item
    /// or error. CloseInput is false because the await using disposes the stream.
    /// </summary>
    private async Task<XmlReadingItem> InspectAsync(string path, string taxpayerRfc, CancellationToken ct)
    {
        var info = await files.GetInfoAsync(path, ct);
        if (info.Length is <= 0 or > MaximumFileSize) return Invalid(path, info.Name, "Tamaño inválido", "El XML está vacío o excede 5 MB.");
        await using var stream = await files.OpenReadAsync(path, ct);
        var settings = new XmlReaderSettings { Async = true, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = false };
        using var reader = XmlReader.Create(stream, settings);
        var document = await XDocument.LoadAsync(reader, LoadOptions.None, ct);
        return InspectDocument(document, path, info.Name, taxpayerRfc);
    }

    /// <summary>
    /// Runs its checks in order and returns Invalid at the first one that fails. It decides the
    /// portal from the root's local name, then checks the SAT namespace, the version, the RFCs, the
    /// TimbreFiscalDigital UUID and finally whether the taxpayer RFC matches.
    /// </summary>
    public static XmlReadingItem InspectDocument(XDocument document, string path, string fileName, string taxpayerRfc)
    {
        var root = document.Root ?? throw new XmlException("El documento no contiene un elemento raíz.");
        var portal = root.Name.LocalName.Equals("Retenciones", StringComparison.OrdinalIgnoreCase) ? "Retenciones" :
            root.Name.LocalName.Equals("Comprobante", StringComparison.OrdinalIgnoreCase) ? "Facturas" : "";
        if (portal.Length == 0) return Invalid(path, fileName, "No compatible", "El XML no es un CFDI ni una Retención del SAT.");
        if (!IsSatNamespace(root, portal)) return Invalid(path, fileName, "XML no fiscal", "El elemento raíz no utiliza un espacio de nombres oficial del SAT.", portal: portal);
        if (string.IsNullOrWhiteSpace(Attribute(root, "Version", "version"))) return Invalid(path, fileName, "Versión inválida", "El comprobante no contiene una versión CFDI o de Retenciones válida.", portal: portal);
        var emitterRfc = FindRfc(document, "Emisor", "Rfc", "RfcEmisor", "RfcE");
        var receiverRfc = FindRfc(document, "Receptor", "Rfc", "RfcRecep", "RfcReceptor", "RfcR");
        if (string.IsNullOrWhiteSpace(emitterRfc) || string.IsNullOrWhiteSpace(receiverRfc))
            return Invalid(path, fileName, "RFC incompleto", "No fue posible identificar los RFC del emisor y receptor.", emitterRfc, receiverRfc, portal);
        var complemento = document.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals("TimbreFiscalDigital", StringComparison.OrdinalIgnoreCase)
            && x.Name.NamespaceName.StartsWith("http://www.sat.gob.mx/TimbreFiscalDigital", StringComparison.OrdinalIgnoreCase));
        // The UUID comes only from the first TimbreFiscalDigital element in document order whose
        // namespace starts with the SAT prefix.
        var rawUuid = complemento is null ? "" : Attribute(complemento, "UUID") ?? "";
        if (!Guid.TryParse(rawUuid, out _)) return Invalid(path, fileName, "UUID inválido", "No fue posible obtener un UUID válido del Timbre Fiscal Digital.", emitterRfc, receiverRfc, portal);
        var selectedRfc = NormalizeRfc(taxpayerRfc);
        // Emitter is compared first, so a file where both RFCs match the taxpayer is classed
        // "Emitidos". Example: "abc-010101 xyz" normalises to "ABC010101XYZ" on both sides.
        var direction = NormalizeRfc(emitterRfc) == selectedRfc ? "Emitidos" : NormalizeRfc(receiverRfc) == selectedRfc ? "Recibidos" : "";
        if (direction.Length == 0) return Invalid(path, fileName, "RFC ajeno", "El XML no corresponde al RFC seleccionado " + taxpayerRfc + ".", emitterRfc, receiverRfc, portal, rawUuid);
        // Uses TipoDeComprobante or Tipo from the root. Without either, Retenciones get
        // "Retención" and Facturas get "Sin dato".
        var type = Attribute(root, "TipoDeComprobante", "Tipo") ?? (portal == "Retenciones" ? "Retención" : "Sin dato");
        return new XmlReadingItem(path, fileName, rawUuid.ToUpperInvariant(), emitterRfc, receiverRfc, direction, portal, type, true, "Listo", $"Detectado como {portal} · {direction}.");
    }

    private async Task<byte[]> ReadBytesAsync(string path, CancellationToken ct)
    {
        var info = await files.GetInfoAsync(path, ct);
        if (info.Length <= 0 || info.Length > MaximumFileSize) throw new WorkflowException("El XML está vacío o excede 5 MB.");
        await using var input = await files.OpenReadAsync(path, ct);
        using var output = new MemoryStream((int)info.Length);
        await input.CopyToAsync(output, ct);
        return output.ToArray();
    }

    /// <summary>
    /// Takes the first element anywhere with the given local name, then its own matching attribute,
    /// then the first non-blank matching attribute among its descendants. Returns "" if the element
    /// is missing.
    /// </summary>
    private static string FindRfc(XDocument document, string elementName, params string[] attributes)
    {
        var element = document.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals(elementName, StringComparison.OrdinalIgnoreCase));
        if (element is null) return "";
        return Attribute(element, attributes) ?? element.Descendants().Select(descendant => Attribute(descendant, attributes)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }
    /// <summary>
    /// Matches on local name ignoring namespace and case. When several names match, the attribute
    /// that comes first in the element wins, not the order of names. The value is trimmed, and the
    /// result is null when nothing matches.
    /// </summary>
    private static string? Attribute(XElement element, params string[] names) => element.Attributes().FirstOrDefault(attribute => names.Any(name => attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase)))?.Value?.Trim();
    /// <summary>
    /// Any portal other than the two known ones is never treated as SAT.
    /// </summary>
    private static bool IsSatNamespace(XElement root, string portal) => portal switch
    {
        "Facturas"   => root.Name.NamespaceName.StartsWith("http://www.sat.gob.mx/cfd/", StringComparison.OrdinalIgnoreCase),
        "Retenciones" => root.Name.NamespaceName.StartsWith("http://www.sat.gob.mx/esquemas/retencionpago/", StringComparison.OrdinalIgnoreCase),
        _            => false
    };
    /// <summary>
    /// A null value yields "", which matches no real RFC.
    /// </summary>
    private static string NormalizeRfc(string value) => value?.Trim().Replace("-", "").Replace(" ", "").ToUpperInvariant() ?? "";

    /// <summary>
    /// Invalid items always have CanProcess false and empty direction and type; the RFCs, portal
    /// and UUID are filled only where the caller already knows them.
    /// </summary>
    private static XmlReadingItem Invalid(string path, string fileName, string status, string message, string emitter = "", string receiver = "", string portal = "", string uuid = "")
        => new(path, fileName, uuid, emitter, receiver, "", portal, "", false, status, message);

    private (string DeviceId, string TaxpayerRfc, long Revision) Context()
    {
        LicenseAccessPolicy.RequireCloud(session, "Lectura XML");
        // Throws WorkflowException when no taxpayer is selected. The revision is returned so
        // ValidateContext can detect a later change.
        return (session.DeviceId, session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente."), session.Revision);
    }
    private void ValidateContext(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // A changed revision is raised as OperationCanceledException tied to ct, so callers handle
        // it exactly like a user cancellation.
        if (session.Revision != revision) throw new OperationCanceledException(ct);
    }

    private async Task PublishRejectedAsync(IReadOnlyList<XmlReadingItem> rejected, string taxpayerRfc, string title, CancellationToken ct)
    {
        if (rejected.Count == 0) return;
        // Statuses are listed by frequency, for example "XML inválido: 3; Duplicado: 1".
        var summary = string.Join("; ", rejected.GroupBy(x => x.Status).OrderByDescending(x => x.Count()).Select(x => $"{x.Key}: {x.Count():N0}"));
        // The text reports the full count, but the payload carries at most 50 items. The key
        // includes the taxpayer RFC.
        await alerts.TryPublishAsync("LECTURA_XML_RECHAZADA", "WARNING", "Lectura XML", title, $"{rejected.Count:N0} XML no proceden para {taxpayerRfc}. {summary}.",
            "/herramientas/lectura-xml", "lectura-xml-rechazada:" + taxpayerRfc,
            new { rfc = taxpayerRfc, count = rejected.Count, items = rejected.Take(50).Select(x => new { x.FileName, x.Status, x.Message, x.RfcEmisor, x.RfcReceptor }).ToArray() }, ct);
    }
}

public sealed class XmlDownloadItem
{
    public string UUID { get; set; } = "";
    public string TipoDeComprobante { get; set; } = "";
    public int EjercicioCFDI { get; set; }
    public int PeriodoCFDI { get; set; }
    public string RfcContribuyente { get; set; } = "";
    public string TipoConsulta { get; set; } = "";
}

public sealed class XmlDownloadBatch
{
    /// <summary>
    /// Unset properties give Exito 1, empty strings, an empty list and an empty zip byte array.
    /// </summary>
    public int Exito { get; set; } = 1;
    public string Mensaje { get; set; } = "";
    public string MAC { get; set; } = "";
    public List<XmlDownloadItem> lstXml { get; set; } = [];
    public byte[] ZipXml { get; set; } = [];
}

public sealed record XmlSyncProgress(string Rfc, string Taxpayer, string Portal, string Status, int Pending, int Downloaded);
