/*
 * Downloads tax document XML from the SAT portal for the session's selected taxpayer. It logs in
 * through the automation object, either with a captcha plus the CIEC password or with the e.firma
 * certificate. It then searches the portal, asks the API which found documents still need their
 * XML, downloads and uploads each one, and finally asks the API to process the uploads. A start
 * method records the session revision in activeRevision, and every later step compares it with the
 * session's current revision. A start method must run before the execute and reprocess methods,
 * which throw once the two revisions differ.
 */
using ObleNo.Contracts;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Access;
namespace ObleNo.Application.Downloads;

public sealed class SatDownloadService
{
    /// <summary>
    /// ValidateFilter matches filter Portal and Direction against these lists with case-sensitive
    /// List.Contains. Later code tests "Facturas" literally and portals by a "Retenciones" prefix,
    /// so renaming an entry changes which branch runs.
    /// </summary>
    public static IReadOnlyList<string> Portals { get; } = ["Facturas", "Retenciones e inf. de pagos"];
    public static IReadOnlyList<string> Directions { get; } = ["Emitidos", "Recibidos"];
    public static IReadOnlyList<string> Statuses { get; } = ["Todos", "Vigente", "Cancelado"];

    public static IReadOnlyList<string> VoucherTypes { get; } = ["Todos", "Ingreso", "Egreso", "Nómina", "Pago"];

    /// <summary>
    /// ValidateFilter checks none of these complement lists; only Portals and Directions are
    /// enforced in this class.
    /// </summary>
    public static IReadOnlyList<string> InvoiceComplements { get; } =
    [
        "Todos", "Estándar", "Acreditamiento de IEPS", "Aerolíneas", "Carta Porte", "Carta Porte 2.0", "Carta Porte 3.0",
        "Carta Porte 3.1", "Certificado de Destrucción", "Comercio Exterior", "Comercio Exterior 1.1", "ComercioExterior 2.0",
        "Compra Venta de Divisas", "Consumo de Combustibles", "Consumo De Combustibles 1.1", "Donatarias",
        "Estado De Cuenta Bancario", "Estado de Cuenta Combustibles 1.2",
        "Estado de cuenta de combustibles de monederos electrónicos.", "Gastos de Hidrocarburos", "INE 1.1",
        "Ingresos de Hidrocarburos",
        "Instituciones Educativas Privadas (Pago de colegiatura)", "Leyendas Fiscales", "Mis Cuentas", "Notarios Públicos",
        "Obras de artes y antigüedades", "Otros Derechos e Impuestos", "Pago en Especie",
        "Persona Física Integrante de Coordinado", "Recepción de Pagos", "Recibo de donativo",
        "Recibo de Pago de Salarios", "Recibo de Pago de Salarios 1.2",
        "Sector de Ventas al Detalle (Detallista)", "Servicios de construcción", "SPEI de Tercero a Tercero",
        "Sustitución y renovación vehicular", "Terceros", "Timbre Fiscal Digital", "Turista o Pasajero Extranjero",
        "Vales de Despensa", "Vehículo Usado", "Venta de Vehiculos"
    ];

    public static IReadOnlyList<string> RetentionComplements { get; } =
    [
        "Todos", "Estándar", "Arrendamiento en Fideicomiso", "Dividendos", "Enajenacion de Acciones",
        "Fideicomiso no Empresarial", "Intereses", "Intereses Hipotecarios", "Operaciones con Derivados",
        "Pagos a Extranjeros", "Planes de Retiro V1.1", "Premios", "Sector Financiero",
        "Servicios Plataformas Tecnologicas", "Timbre Fiscal Digital"
    ];

    private readonly ISatPortalAutomation automation;
    private readonly ISatDownloadApiClient api;
    private readonly DesktopSession session;
    /// <summary>
    /// Session revision captured when the portal session was started. Zero means no started
    /// session: Validate rejects it, and CloseAsync and RestartExpiredSessionAsync set it back to
    /// zero.
    /// </summary>
    private long activeRevision;

    public SatDownloadService(ISatPortalAutomation automation, ISatDownloadApiClient api, DesktopSession session)
    {
        this.automation = automation;
        this.api = api;
        this.session = session;
    }

    public bool IsPortalAuthenticated
        => automation.IsAuthenticated;

    /// <summary>
    /// Compares RFCs case-insensitively. With no selected taxpayer the right side is null, so this
    /// is true only if the automation's RFC is also null.
    /// </summary>
    public bool IsPortalAuthenticatedForSelectedTaxpayer
        => automation.IsAuthenticated &&
           string.Equals(automation.AuthenticatedRfc, session.SelectedTaxpayer?.Rfc, StringComparison.OrdinalIgnoreCase);

    public bool HasConfiguredEFirma
    {
        get
        {
            // Reads a copy of the taxpayer and only checks that the three e.firma fields are
            // non-blank. A certificate or key that is not valid base64 still counts as configured
            // here, but Decode turns it into an empty array and LoginWithCertificateAsync then
            // throws.
            if (!session.IsAuthenticated || session.SelectedTaxpayer is null)
                return false;
            var taxpayer = session.CopyTaxpayer(session.SelectedTaxpayer.Id);
            return !string.IsNullOrWhiteSpace(taxpayer.eFirmaCer) &&
                   !string.IsNullOrWhiteSpace(taxpayer.eFirmaKey) &&
                   !string.IsNullOrWhiteSpace(taxpayer.eFirmaPass);
        }
    }

    public async Task<SatPortalLoginResult> StartAsync(CancellationToken ct)
    {
        // The revision is stored before the await, so the Validate after it detects a taxpayer or
        // session change that happened while the portal was starting.
        var context = Context(); activeRevision = context.SessionRevision;
        // Passes true here, where the returned captcha goes back to the caller;
        // StartForCertificateAsync passes false and returns no captcha.
        var captcha = await automation.StartAsync(session.Account, context.Rfc, true, ct);
        Validate(activeRevision, ct);
        return new(false, "Captura el código mostrado o ingresa con e.firma.", captcha);
    }

    public async Task<SatPortalLoginResult> StartForCertificateAsync(CancellationToken ct)
    {
        var context = Context(); activeRevision = context.SessionRevision;
        await automation.StartAsync(session.Account, context.Rfc, false, ct);
        Validate(activeRevision, ct);
        return new(false, "Intentando ingresar automáticamente con e.firma.", null);
    }

    public async Task<SatPortalLoginResult> RefreshCaptchaAsync(CancellationToken ct)
    {
        // Validates only before the refresh, so a revision change during the refresh surfaces at
        // the next validated call.
        Validate(activeRevision, ct);
        var captcha = await automation.RefreshCaptchaAsync(ct);
        return new(false, "Captcha actualizado.", captcha);
    }

    public async Task<SatPortalLoginResult> RestartExpiredSessionAsync(CancellationToken ct)
    {
        // Resets the automation and clears the revision; StartAsync then captures a fresh revision
        // and captcha. The result keeps that captcha and replaces only the message.
        await automation.ResetAsync(ct);
        activeRevision = 0;
        var started = await StartAsync(ct);
        return started with
        {
            Message = "La sesión del SAT expiró. Edge se reinició correctamente; vuelve a iniciar sesión."
        };
    }

    public async Task<SatPortalLoginResult> LoginWithPasswordAsync(string captcha, CancellationToken ct)
    {
        // The captcha is checked before Context, so a blank captcha is reported even when no
        // taxpayer is selected.
        if (string.IsNullOrWhiteSpace(captcha))
            throw new WorkflowException("Captura el código de seguridad del SAT.");

        var context = Context();
        Validate(activeRevision, ct);
        // Context has just thrown if no taxpayer is selected, so the null-forgiving access is
        // non-null at this point.
        var taxpayer = session.CopyTaxpayer(session.SelectedTaxpayer!.Id);
        if (string.IsNullOrWhiteSpace(taxpayer.CIEC))
            throw new WorkflowException("Configura la contraseña CIEC del contribuyente.");

        var message = await automation.LoginWithPasswordAsync(context.Rfc, taxpayer.CIEC, captcha.Trim(), ct);
        Validate(activeRevision, ct);
        var result = AuthenticationResult(context.Rfc, message);
        // On failure a new captcha is fetched, because the caller needs a fresh code for the next
        // attempt; the failure text from AuthenticationResult is kept and extended.
        if (result.Authenticated) return result;
        var nextCaptcha = await automation.RefreshCaptchaAsync(ct);
        Validate(activeRevision, ct);
        return result with
        {
            Message = result.Message + " Se generó un nuevo captcha.",
            Captcha = nextCaptcha
        };
    }

    public async Task<SatPortalLoginResult> LoginWithCertificateAsync(CancellationToken ct)
    {
        // Credentials decodes the stored base64 certificate and key; blank or malformed values
        // become empty arrays, which the check below rejects.
        var credentials = Credentials();
        Validate(activeRevision, ct);
        if (credentials.Credentials.Certificate.Length == 0 ||
            credentials.Credentials.PrivateKey.Length == 0 ||
            string.IsNullOrWhiteSpace(credentials.Credentials.EFirmaPassword))
            throw new WorkflowException("Configura el certificado, la llave y la contraseña de e.firma del contribuyente.");
        // The finally block overwrites the decoded certificate and key bytes whether the login
        // succeeds, fails, or is cancelled.
        try
        {
            var message = await automation.LoginWithCertificateAsync(credentials.Credentials.Rfc, credentials.Credentials.Certificate, credentials.Credentials.PrivateKey,
                credentials.Credentials.EFirmaPassword, ct);
            Validate(activeRevision, ct);
            return AuthenticationResult(credentials.Credentials.Rfc, message);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(credentials.Credentials.Certificate);
            CryptographicOperations.ZeroMemory(credentials.Credentials.PrivateKey);
        }
    }

    public Task<SatDownloadExecution> ExecuteAsync(SatDownloadFilter filter, IProgress<SatDownloadProgress>? progress, CancellationToken ct)
        => ExecuteCoreAsync(filter, progress, ct);

    public async Task<SatDownloadExecution> ExecutePendingRecoveryAsync(SatDownloadFilter filter,
        IProgress<SatDownloadProgress>? progress, CancellationToken ct)
    {
        // Recovery requires invoice UUIDs before ValidateFilter runs; ValidateFilter then limits
        // the list to 2,000 entries and checks each UUID's format.
        if (filter.Portal != "Facturas" || filter.Uuids is not { Count: > 0 })
            throw new WorkflowException("La recuperación requiere una lista de UUID de facturas.");
        ValidateFilter(filter);
        var context = Context();
        if (activeRevision != context.SessionRevision)
            throw new WorkflowException("Vuelve a iniciar la sesión del SAT para el contribuyente actual.");

        progress?.Report(new("search", $"Buscando {filter.Uuids.Count:N0} UUID pendientes en {filter.Direction}…", 0, 0));
        var search = await automation.SearchInvoicesByUuidAsync(filter.Direction, filter.Uuids, progress, ct);
        // Keeps only rows whose UUID was requested, one per UUID, compared case-insensitively. For
        // requested {A, C} and search rows A, A, B, found is [A]; the missing C produces no issue.
        var requested = new HashSet<string>(filter.Uuids, StringComparer.OrdinalIgnoreCase);
        var found = search.Documents.Where(x => requested.Contains(x.folioFiscal))
            .GroupBy(x => x.folioFiscal, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToArray();
        if (found.Length == 0)
            return new SatDownloadExecution(found, 0, 0, 0, Array.Empty<SatDownloadIssue>(), search.Warnings,
                $"El SAT no encontró los {filter.Uuids.Count:N0} UUID pendientes en {filter.Direction}.");

        // Every found document is passed as pending with no API duplicate check, so each one is
        // downloaded and uploaded again.
        return await DownloadAndProcessAsync(filter, context, found, found.ToList(), search.Warnings, progress, ct);
    }

    /// <summary>Reprocesa los XML ya cargados sin solicitarlos nuevamente al SAT.</summary>
    public async Task ReprocessUploadedAsync(string direction, IProgress<SatDownloadProgress>? progress, CancellationToken ct)
    {
        // The direction must exactly match a Directions entry. The portal is not contacted; only
        // the API reprocesses, always for "Facturas", yet a matching session revision is still
        // required.
        if (!Directions.Contains(direction))
            throw new WorkflowException("El tipo de consulta pendiente no es válido.");
        var context = Context();
        if (activeRevision != context.SessionRevision)
            throw new WorkflowException("Vuelve a iniciar la sesión del SAT para el contribuyente actual.");

        progress?.Report(new("process", $"Reintentando lectura de XML {direction} en ObleNo…", 0, 0));
        var process = await api.ProcessAsync(new(context.DeviceId, context.Rfc, direction, "Facturas"), ct);
        EnsureSuccess(process.Exito, process.Mensaje, "La API no confirmó el reprocesamiento de los XML pendientes.");
    }

    private async Task<SatDownloadExecution> ExecuteCoreAsync(SatDownloadFilter filter, IProgress<SatDownloadProgress>? progress,
        CancellationToken ct)
    {
        // Filter validation and the revision check run before any portal traffic, so a stale
        // session fails fast with a workflow message.
        ValidateFilter(filter);
        var context = Context();
        if (activeRevision != context.SessionRevision)
            throw new WorkflowException("Vuelve a iniciar la sesión del SAT para el contribuyente actual.");
        progress?.Report(new("search", "Consultando el portal del SAT…", 0, 0));
        // For retentions, the search receives a callback that the automation can call with a batch
        // of portal documents. The callback returns the UUIDs of the documents the API still
        // reports after removing registered duplicates. Invoices get no callback and are checked
        // against the API after the search.
        SatRetentionPendingSelector? selector = filter.Portal is "Facturas" ? null : new(async (documents, token) =>
        {
            // An empty batch returns an empty set without calling the API.
            if (documents.Count == 0)
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            progress?.Report(new("validate", $"Validando {documents.Count:N0} Retenciones encontradas en este intervalo…", 0, documents.Count));
            // Documents are converted to a validation shape with a blank download link, effect "R"
            // and a status reduced to Vigente or Cancelado.
            var validationDocuments = documents.Select(ToRetentionValidationDocument).ToList();
            var identities = validationDocuments.Select(x => new SatTimbreIdentity { UUID = x.folioFiscal }).ToList();
            var duplicates = await api.RemoveRetentionDuplicatesAsync(new SatDuplicateRequest(context.DeviceId, context.Rfc,
                identities, validationDocuments), token);
            EnsureSuccess(duplicates.Exito, duplicates.Mensaje, "No fue posible validar las Retenciones existentes.");
            return new HashSet<string>((duplicates.Dato ?? []).Select(x => x.folioFiscal), StringComparer.OrdinalIgnoreCase);
        });
        var search = await automation.SearchAsync(filter, progress, selector, ct);
        // Collapses repeated UUIDs case-insensitively. Within a group it prefers a row with a
        // local file, then one marked pending, then the first. For rows X(no file, not pending),
        // X(no file, pending), X(file), the third is kept.
        var found = search.Documents
            .GroupBy(x => x.folioFiscal, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(document => !string.IsNullOrWhiteSpace(document.LocalPath))
                             ?? group.FirstOrDefault(document => document.PendingDownload)
                             ?? group.First())
            .ToArray();
        // With nothing found, all counts are zero and the message still reports any interval
        // warnings.
        if (found.Length == 0)
            return new SatDownloadExecution(found, 0, 0, 0, Array.Empty<SatDownloadIssue>(), search.Warnings,
                SearchMessage("La consulta no encontró CFDI.", search.Warnings));

        List<SatPortalDocument> pending;
        if (filter.Portal is not "Facturas")
        {
            // Retentions were already screened through the selector during the search, so pending
            // comes from the document flags instead of a second API call.
            pending = found.Where(x => x.PendingStatusKnown && x.PendingDownload).ToList();
        }
        else
        {
            progress?.Report(new("validate", "Validando XML ya registrados…", 0, found.Length));
            var duplicates = await api.RemoveDuplicatesAsync(new SatDuplicateRequest(context.DeviceId, context.Rfc,
                found.Select(x => new SatTimbreIdentity { UUID = x.folioFiscal }).ToList(), found.ToList()), ct);
            EnsureSuccess(duplicates.Exito, duplicates.Mensaje, "No fue posible validar los XML existentes.");
            // The API returns the documents not yet registered. A null result leaves pending
            // empty, so nothing is downloaded, but a validation summary is still returned.
            pending = duplicates.Dato ?? [];
        }
        return await DownloadAndProcessAsync(filter, context, found, pending, search.Warnings, progress, ct);
    }

    /// <summary>
    /// Downloads and uploads each pending document in order, collecting per-document failures as
    /// issues instead of stopping. A portal session expiry ends the loop early, but documents
    /// already uploaded are still sent for processing before the expiry is rethrown. The returned
    /// counts are pending size, uploads and issues.
    /// </summary>
    private async Task<SatDownloadExecution> DownloadAndProcessAsync(SatDownloadFilter filter,
        (string DeviceId, string Rfc, long SessionRevision) context,
        IReadOnlyList<SatPortalDocument> found, List<SatPortalDocument> pending,
        IReadOnlyList<SatPortalSearchWarning> warnings, IProgress<SatDownloadProgress>? progress,
        CancellationToken ct)
    {
        int uploaded = 0;
        int expectedOmissions = 0;
        var uploadedUuids = new List<string>();
        var issues = new List<SatDownloadIssue>();
        SatSessionExpiredException? expiredSession = null;
        for (var index = 0; index < pending.Count; index++)
        {
            ct.ThrowIfCancellationRequested();
            var document = pending[index];
            // Pending rows may come back from the API without the portal's local fields, so the
            // matching found row is used when there is one. Each lookup scans found, so n pending
            // and m found cost n×m comparisons.
            var source = found.FirstOrDefault(x => x.folioFiscal.Equals(document.folioFiscal, StringComparison.OrdinalIgnoreCase)) ?? document;
            if (!CanDownload(source))
            {
                var status = string.IsNullOrWhiteSpace(source.estadoComprobante) ? "Sin estatus" : source.estadoComprobante.Trim();
                // A cancelled received invoice with no link, file or error counts as an expected
                // omission rather than an issue.
                if (IsExpectedReceivedCancellation(filter, source))
                {
                    expectedOmissions++;
                    progress?.Report(new("skip",
                        $"{source.folioFiscal} está cancelado y el SAT no permite descargar XML recibidos cancelados; su estatus sí fue validado.",
                        index + 1, pending.Count));
                    continue;
                }
                var failure = string.IsNullOrWhiteSpace(source.LocalDownloadError)
                    ? "El SAT no proporcionó un enlace de descarga; el estatus sí fue enviado a validación."
                    : source.LocalDownloadError + " El estatus sí fue enviado a validación.";
                issues.Add(new(source.folioFiscal, status, failure));
                progress?.Report(new("skip", "No se puede descargar " + source.folioFiscal + ": " + failure,
                    index + 1, pending.Count));
                continue;
            }
            progress?.Report(new("download", "Descargando " + source.folioFiscal, index + 1, pending.Count));
            try
            {
                var xml = await automation.ReadXmlAsync(source, ct);
                await api.UploadAsync(source.folioFiscal, context.Rfc, filter.Direction, NormalizePortal(filter.Portal), xml, ct);
                uploaded++;
                uploadedUuids.Add(source.folioFiscal);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SatSessionExpiredException exception)
            {
                expiredSession = exception;
                // Skip(index) includes the current document, which did not finish. With 10 pending
                // and expiry at index 3, indices 3 to 9 become 7 "Pendiente" issues, and progress
                // reports 3 done.
                var omitted = pending.Skip(index).Select(item => item.folioFiscal).Where(uuid => !string.IsNullOrWhiteSpace(uuid));
                issues.AddRange(omitted.Select(uuid => new SatDownloadIssue(uuid, "Pendiente",
                    "La sesión del SAT expiró; el XML no se descargó en esta ejecución.")));
                progress?.Report(new("recover",
                    $"La sesión del SAT expiró. Se procesarán primero los {uploaded:N0} XML ya cargados.", index,
                    pending.Count));
                break;
            }
            catch (Exception exception)
            {
                var status = string.IsNullOrWhiteSpace(source.estadoComprobante) ? "Sin estatus" : source.estadoComprobante.Trim();
                issues.Add(new(source.folioFiscal, status, "No fue posible descargar o cargar el XML: " + exception.Message));
                progress?.Report(new("skip",
                    "No fue posible procesar " + source.folioFiscal + "; se continuará con el siguiente CFDI.",
                    index + 1, pending.Count));
            }
        }
        // Processing runs only when something was uploaded, after a cancellable two-second wait.
        if (uploaded > 0)
        {
            progress?.Report(new("process", "Leyendo XML y actualizando reportes…", uploaded, pending.Count));
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            try
            {
                var process = await api.ProcessAsync(new(context.DeviceId, context.Rfc, filter.Direction, NormalizePortal(filter.Portal)), ct);
                EnsureSuccess(process.Exito, process.Mensaje, "Los XML se cargaron, pero no fue posible procesarlos.");
                // Processing succeeded, but the expiry is still raised with the upload count
                // added, so the caller restarts the session and no result object is returned.
                if (expiredSession is not null)
                    throw new SatSessionExpiredException(expiredSession.Message +
                        $" Antes de reiniciar la sesión se enviaron a lectura {uploaded:N0} XML ya cargados.");
                var processMessage = string.IsNullOrWhiteSpace(process.Mensaje) ? "Descarga concluida." : process.Mensaje;
                if (expectedOmissions > 0)
                    processMessage += ExpectedOmissionMessage(expectedOmissions);
                if (issues.Count > 0)
                    processMessage += $" {issues.Count:N0} CFDI se validaron, pero no pudieron descargarse o procesarse.";
                return new SatDownloadExecution(found, pending.Count, uploaded, issues.Count, issues, warnings,
                    SearchMessage(processMessage, warnings));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SatSessionExpiredException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Each uploaded UUID is also added as a "Cargado" issue. With 5 uploads and 2
                // earlier download failures, the result reports 7 issues.
                var detail = BriefFailure(exception.Message);
                issues.AddRange(uploadedUuids.Select(uuid => new SatDownloadIssue(uuid, "Cargado",
                    "El XML se cargó correctamente, pero quedó pendiente de lectura en ObleNo: " + detail)));
                if (expiredSession is not null)
                    throw new SatSessionExpiredException(expiredSession.Message +
                        $" Se intentó leer {uploaded:N0} XML ya cargados, " +
                        $"pero ObleNo no confirmó el procesamiento: {detail}");
                return new SatDownloadExecution(found, pending.Count, uploaded, issues.Count, issues, warnings,
                    SearchMessage($"Se cargaron {uploaded:N0} XML, pero ObleNo no confirmó su lectura. " +
                                  "Se reintentará el procesamiento sin volver a descargarlos.", warnings));
            }
        }
        // Reached only when nothing was uploaded, so the original expiry exception is rethrown as
        // is.
        if (expiredSession is not null)
            throw expiredSession;
        // No uploads: the summary differs only by whether issues exist. ExpectedOmissionMessage
        // adds nothing when the count is zero.
        return issues.Count == 0
            ? new SatDownloadExecution(found, pending.Count, 0, 0, [], warnings,
                SearchMessage("Validación concluida." + ExpectedOmissionMessage(expectedOmissions) +
                              " No se detectaron XML nuevos; los estatus encontrados se enviaron a ObleNo.",
                    warnings))
            : new SatDownloadExecution(found, pending.Count, 0, issues.Count, issues, warnings,
                SearchMessage($"Validación concluida.{ExpectedOmissionMessage(expectedOmissions)}" +
                              $" {issues.Count:N0} CFDI se validaron, pero no pudieron descargarse o procesarse.",
                    warnings));
    }

    /// <summary>
    /// Applies only to received invoices whose status starts with "Cancelad" in any case. Any link,
    /// local file or recorded local error makes the document a regular issue instead.
    /// </summary>
    private static bool IsExpectedReceivedCancellation(SatDownloadFilter filter, SatPortalDocument document)
        => filter.Portal.Equals("Facturas", StringComparison.OrdinalIgnoreCase) &&
           filter.Direction.Equals("Recibidos", StringComparison.OrdinalIgnoreCase) &&
           document.estadoComprobante.StartsWith("Cancelad", StringComparison.OrdinalIgnoreCase) &&
           string.IsNullOrWhiteSpace(document.LinkDescarga) &&
           string.IsNullOrWhiteSpace(document.LocalPath) &&
           string.IsNullOrWhiteSpace(document.LocalDownloadError);

    private static string ExpectedOmissionMessage(int count)
        => count == 0
            ? ""
            : $" {count:N0} CFDI recibido cancelado no incluyó XML por restricción normal del SAT; no se considera incidencia.";

    /// <summary>
    /// Keeps the text before "Browser logs:", joins its lines into one, and truncates it to 240
    /// characters. A 300-character message becomes its first 240 characters plus "…".
    /// </summary>
    private static string BriefFailure(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "sin detalle";
        var firstLine = message.Split("Browser logs:", StringSplitOptions.None)[0].Replace('\r', ' ').Replace('\n', ' ').Trim();
        return firstLine.Length <= 240 ? firstLine : firstLine[..240] + "…";
    }

    /// <summary>
    /// "Activo" or "Vigente" in any case maps to "Vigente"; every other status, blank included,
    /// maps to "Cancelado". The cancellation-process fields are emptied.
    /// </summary>
    private static SatPortalDocument ToRetentionValidationDocument(SatPortalDocument source)
        => new()
        {
            LinkDescarga = string.Empty,
            folioFiscal = source.folioFiscal,
            rfcEmisor = source.rfcEmisor,
            nombreEmisor = source.nombreEmisor,
            rfcReceptor = source.rfcReceptor,
            nombreReceptor = source.nombreReceptor,
            fechaEmision = source.fechaEmision,
            fechaCertificacion = source.fechaCertificacion,
            pac = source.pac,
            total = source.total,
            efecto = "R",
            estatusCancelacion = string.Empty,
            estadoComprobante = source.estadoComprobante.Equals("Activo", StringComparison.OrdinalIgnoreCase) ||
                                source.estadoComprobante.Equals("Vigente", StringComparison.OrdinalIgnoreCase)
                ? "Vigente" : "Cancelado",
            estatusProcesoCan = string.Empty,
            fechaProcesoCan = string.Empty,
            rfcProcesoCan = string.Empty
        };

    /// <summary>
    /// After this, Validate and the revision checks in the execute methods fail until a start
    /// method runs again.
    /// </summary>
    public async Task CloseAsync(CancellationToken ct)
    {
        await automation.ResetAsync(ct);
        activeRevision = 0;
    }

    /// <summary>
    /// Besides the decoded credentials, returns the account and the revision read at the same
    /// moment. A null CIEC or password becomes an empty string.
    /// </summary>
    private (SatPortalCredentials Credentials, string Account, long SessionRevision) Credentials()
    {
        var context = Context();
        var taxpayer = session.CopyTaxpayer(session.SelectedTaxpayer!.Id);
        var credentials = new SatPortalCredentials(session.Account, context.Rfc, taxpayer.CIEC ?? "",
            Decode(taxpayer.eFirmaCer), Decode(taxpayer.eFirmaKey), taxpayer.eFirmaPass ?? "");
        return (credentials, session.Account, context.SessionRevision);
    }

    /// <summary>
    /// Access is required before the taxpayer is read. The revision returned is the one current at
    /// this call, which callers compare with activeRevision.
    /// </summary>
    private (string DeviceId, string Rfc, long SessionRevision) Context()
    {
        session.RequireAccess();
        var taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        return (session.DeviceId, taxpayer.Rfc, session.Revision);
    }

    /// <summary>
    /// A zero revision (never started, closed or reset) or a changed revision raises
    /// OperationCanceledException with this token. Callers therefore see a stale session as a
    /// cancellation, not a workflow error.
    /// </summary>
    private void Validate(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision == 0 || session.Revision != revision)
            throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Login counts as successful only if the portal message contains both the RFC and
    /// "Autenticado", case-insensitively. Otherwise the raw message is passed back unchanged.
    /// </summary>
    private static SatPortalLoginResult AuthenticationResult(string rfc, string message)
    {
        var authenticated = message.Contains(rfc, StringComparison.OrdinalIgnoreCase) &&
                            message.Contains("Autenticado", StringComparison.OrdinalIgnoreCase);
        return new(authenticated, authenticated ? "Conexión con el SAT establecida." : message, null);
    }

    private static void ValidateFilter(SatDownloadFilter value)
    {
        if (!Portals.Contains(value.Portal) || !Directions.Contains(value.Direction))
            throw new WorkflowException("Selecciona el portal y tipo de consulta.");
        // UUID mode returns early, so its date range is never checked. At most 2,000 UUIDs are
        // accepted, each in 8-4-4-4-12 hex form.
        if (value.Uuids is { Count: > 0 })
        {
            if (value.Portal != "Facturas")
                throw new WorkflowException("La consulta por UUID sólo está disponible para Facturas.");
            if (value.Uuids.Count > 2000)
                throw new WorkflowException("La consulta admite hasta 2,000 UUID por operación.");
            if (value.Uuids.Any(x => !Regex.IsMatch(x, "^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$")))
                throw new WorkflowException("La lista contiene uno o más UUID no válidos.");
            return;
        }
        // Dates must be ordered and fall within one year: 2023-12-15 to 2024-01-10 is rejected
        // even though it spans under a month.
        if (value.From > value.To)
            throw new WorkflowException("La fecha inicial no puede ser posterior a la fecha final.");
        if (value.From.Year != value.To.Year)
            throw new WorkflowException("La consulta debe corresponder al mismo ejercicio.");
    }

    private static byte[] Decode(string? value)
    {
        // A blank or malformed value yields an empty array instead of an exception; the
        // certificate login check then reports the missing credentials.
        if (string.IsNullOrWhiteSpace(value)) return [];
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { return []; }
    }

    /// <summary>
    /// Any portal not starting with "Retenciones" maps to "Facturas", so "Retenciones e inf. de
    /// pagos" becomes "Retenciones".
    /// </summary>
    private static string NormalizePortal(string portal)
        => portal.StartsWith("Retenciones", StringComparison.OrdinalIgnoreCase) ? "Retenciones" : "Facturas";

    /// <summary>
    /// A document is downloadable from either an already saved local file or a portal download
    /// link.
    /// </summary>
    private static bool CanDownload(SatPortalDocument document)
        => !string.IsNullOrWhiteSpace(document.LocalPath) ||
           !string.IsNullOrWhiteSpace(document.LinkDescarga);

    /// <summary>
    /// Appends the warning count, one per search interval that hit the portal's limit. With 2
    /// warnings the message gains "2 intervalo(s)…".
    /// </summary>
    private static string SearchMessage(string message, IReadOnlyList<SatPortalSearchWarning> warnings)
        => warnings.Count == 0
            ? message
            : $"{message} {warnings.Count:N0} intervalo(s) alcanzaron el límite mínimo del SAT y pueden estar incompletos.";

    private static void EnsureSuccess(int success, string? message, string fallback)
    {
        // Any code other than APISTATUS.OK throws, using the API's message when it is not blank
        // and the caller's fallback otherwise.
        if (success != APISTATUS.OK)
            throw new WorkflowException(string.IsNullOrWhiteSpace(message) ? fallback : message);
    }
}
