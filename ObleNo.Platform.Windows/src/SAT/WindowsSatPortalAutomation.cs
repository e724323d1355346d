/*
 * Drives a headless Microsoft Edge through Playwright to sign in to the SAT portal, query CFDI
 * invoices and retentions by date range or UUID, and fetch their XML. Every public entry point
 * holds the single-slot semaphore, so operations never overlap. StartAsync must run first: it
 * creates the profile folders, browser context and page that later calls reuse. After a login
 * whose message names the RFC, a second page is opened and a background loop reloads it every two
 * minutes while the gate is free. Range searches work through a queue of periods, split periods
 * that hit the 500-row cap, and give each portal query up to three attempts. ResetCoreAsync tears
 * the browser down and deletes the session profile.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using ObleNo.Application.Access;
using ObleNo.Application.Downloads;
using Microsoft.Playwright;

namespace ObleNo.Platform.Windows.SAT;

/// <summary>
/// Holds the only browser session of the instance. Callers must serialize nothing themselves,
/// because every public method waits on the gate before it touches the page or the context.
/// </summary>
public sealed class WindowsSatPortalAutomation : ISatPortalAutomation, IAsyncDisposable {
    /// <summary>
    /// Capacity one. Public methods wait on it, while the keep-alive loop only tries to take it
    /// without waiting and skips its refresh when a user operation already holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IPlaywright? playwright;
    /// <summary>
    /// Set only when the persistent-profile launch fails and LaunchEdgeAsync falls back to a plain
    /// browser plus a new context. Otherwise it stays null.
    /// </summary>
    private IBrowser? browser;
    private IBrowserContext? context;
    /// <summary>
    /// Main page used for login and every search. Page() throws once it is null or closed.
    /// </summary>
    private IPage? page;
    /// <summary>
    /// Second page of the same context that only the keep-alive loop reloads, so the main page is
    /// never navigated behind a running search.
    /// </summary>
    private IPage? keepAlivePage;
    /// <summary>
    /// profile is a per-session folder under the fixed Edge root that ResetCoreAsync deletes.
    /// staging lives inside it. retentionStaging is a per-RFC folder outside that root, so reset
    /// only forgets it and does not delete it.
    /// </summary>
    private string? profile, staging, retentionStaging;
    /// <summary>
    /// Empty until UpdateAuthenticatedSessionAsync confirms a login, and cleared again by
    /// StopKeepAliveAsync.
    /// </summary>
    private string authenticatedRfc = "";
    private CancellationTokenSource? keepAliveCancellation;
    private Task? keepAliveTask;
    /// <summary>
    /// Cleared by StopKeepAliveAsync and by EnsureSessionActiveAsync when the login form reappears.
    /// RequireAuthenticatedSession refuses searches and downloads while it is false.
    /// </summary>
    private bool authenticated;
    private const string InvoiceBase = "https://portalcfdi.facturaelectronica.sat.gob.mx";
    private const string RetentionBase = "https://prodretencioncontribuyente.clouda.sat.gob.mx";
    /// <summary>
    /// Applies to each wait for the e.firma form controls in LoginWithCertificateAsync.
    /// </summary>
    private const int CredentialFormTimeoutMilliseconds = 30_000;
    /// <summary>
    /// Default polling window of AuthenticationMessageAsync. At 90000 ms the timeout message
    /// reports 90 segundos.
    /// </summary>
    private const int AuthenticationConfirmationTimeoutMilliseconds = 90_000;
    /// <summary>
    /// Total attempts per portal query in ExecuteQueryWithActionErrorRetryAsync, counting the first
    /// one, not extra retries.
    /// </summary>
    private const int MaximumActionAttempts = 3;
    /// <summary>
    /// Maps complement names from the filter to option values of the invoice portal's complement
    /// select. Lookup ignores case. A name that is not found, such as an empty complement, leaves
    /// the select as the portal set it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, long> InvoiceComplements = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) {
        ["Estándar"]=1L << 3, ["Acreditamiento de IEPS"]=1L << 32, ["Aerolíneas"]=1L << 23,
        ["Carta Porte"]=1L << 46, ["Carta Porte 2.0"]=1L << 47, ["Carta Porte 3.0"]=1L << 51,
        ["Carta Porte 3.1"]=1L << 53, ["Certificado de Destrucción"]=1L << 30, ["Comercio Exterior"]=1L << 34,
        ["Comercio Exterior 1.1"]=1L << 38, ["ComercioExterior 2.0"]=1L << 52, ["Compra Venta de Divisas"]=1L << 2,
        ["Consumo de Combustibles"]=1L << 24, ["Consumo De Combustibles 1.1"]=1L << 43, ["Donatarias"]=1L << 6,
        ["Estado De Cuenta Bancario"]=1L << 8, ["Estado de Cuenta Combustibles 1.2"]=1L << 42,
        ["Estado de cuenta de combustibles de monederos electrónicos."]=1L << 33,
        ["Gastos de Hidrocarburos"]=1L << 44, ["INE 1.1"]=1L << 36, ["Ingresos de Hidrocarburos"]=1L << 45,
        ["Instituciones Educativas Privadas (Pago de colegiatura)"]=1L << 10, ["Leyendas Fiscales"]=1L << 12,
        ["Mis Cuentas"]=1L << 19, ["Notarios Públicos"]=1L << 26, ["Obras de artes y antigüedades"]=1L << 29,
        ["Otros Derechos e Impuestos"]=1L << 11, ["Pago en Especie"]=1L << 22,
        ["Persona Física Integrante de Coordinado"]=1L << 13, ["Recepción de Pagos"]=1L << 39,
        ["Recibo de donativo"]=1L << 7, ["Recibo de Pago de Salarios"]=1L << 20,
        ["Recibo de Pago de Salarios 1.2"]=1L << 37, ["Sector de Ventas al Detalle (Detallista)"]=1L << 5,
        ["Servicios de construcción"]=1L << 28, ["SPEI de Tercero a Tercero"]=1L << 14, ["Sustitución y renovación vehicular"]=1L << 31,
        ["Terceros"]=1L << 15, ["Timbre Fiscal Digital"]=1L << 41, ["Turista o Pasajero Extranjero"]=1L << 4,
        ["Vales de Despensa"]=1L << 25, ["Vehículo Usado"]=1L << 27, ["Venta de Vehiculos"]=1L << 21
    };
    /// <summary>
    /// Same role for the retention portal. The value goes through SelectRetentionValueAsync, which
    /// throws when the select has no option with that value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, long> RetentionComplements = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) {
        ["Estándar"]=1L << 1, ["Arrendamiento en Fideicomiso"]=1L << 4, ["Dividendos"]=1L << 2,
        ["Enajenacion de Acciones"]=1L << 6, ["Fideicomiso no Empresarial"]=1L << 3, ["Intereses"]=1L << 7,
        ["Intereses Hipotecarios"]=1L << 8, ["Operaciones con Derivados"]=1L << 9, ["Pagos a Extranjeros"]=1L << 10,
        ["Planes de Retiro V1.1"]=1L << 14, ["Premios"]=1L << 12, ["Sector Financiero"]=1L << 13,
        ["Servicios Plataformas Tecnologicas"]=1L << 15, ["Timbre Fiscal Digital"]=1L << 17
    };
    public bool IsAuthenticated => authenticated;
    public string AuthenticatedRfc => authenticatedRfc;
    /// <summary>
    /// Resets any previous session first, so a second call discards the earlier browser and
    /// profile. Returns the captcha image bytes when loadCaptcha is true, and otherwise an empty
    /// array.
    /// </summary>
    public async Task<byte[]> StartAsync(string account, string rfc, bool loadCaptcha, CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            await ResetCoreAsync();
            var root = Path.GetFullPath(@"C:\ObleNo\Temp\UserEdgeSAT");
            // Safe keeps only letters and digits, so account and RFC become plain folder names.
            // The random GUID suffix gives each start its own profile folder.
            profile = Path.Combine(root, Safe(account), Safe(rfc), "Session_" + Guid.NewGuid().ToString("N"));
            staging = Path.Combine(profile, "downloads");
            // This folder is outside the profile root, so XML saved here by DownloadRetentionAsync
            // outlives a reset of the browser session.
            retentionStaging = Path.Combine(@"C:\ObleNo", Safe(rfc), "Temp", "TempCloudRetencionPagos");
            Directory.CreateDirectory(staging);
            Directory.CreateDirectory(retentionStaging);
            // WaitAsync(ct) lets cancellation abandon the await even though the Playwright call
            // takes no token, and the catch below then resets.
            playwright = await Microsoft.Playwright.Playwright.CreateAsync().WaitAsync(ct);
            await LaunchEdgeAsync(ct);
            var activeContext = context ?? throw new InvalidOperationException("Edge no creó un contexto de navegación.");
            // A persistent context normally opens with a page, which is reused. The isolated
            // fallback context has none, so one is created.
            page = activeContext.Pages.FirstOrDefault() ?? await activeContext.NewPageAsync().WaitAsync(ct);
            // Element actions fail after 30 s and navigations after 120 s unless a call passes its
            // own timeout.
            page.SetDefaultTimeout(30_000);
            page.SetDefaultNavigationTimeout(120_000);
            await NavigateToLoginAsync(ct);
            return loadCaptcha ? await ReadCaptchaAsync(ct) : [];
        } catch (OperationCanceledException) {
            // Every failure path resets before rethrowing so no half-started browser or profile
            // folder is left behind. Cancellation and WorkflowException keep their type, and
            // anything else is wrapped with a shortened detail.
            await ResetCoreAsync();
            throw;
        } catch (WorkflowException) {
            await ResetCoreAsync();
            throw;
        } catch (Exception ex) {
            await ResetCoreAsync();
            throw new WorkflowException("No fue posible iniciar Microsoft Edge para conectarse con el SAT. Verifica que Edge esté actualizado y vuelve a intentarlo. Detalle: " + Brief(ex.Message));
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Reloads the login page, which makes the portal issue a new captcha, and returns its image
    /// bytes.
    /// </summary>
    public async Task<byte[]> RefreshCaptchaAsync(CancellationToken ct) {
        await gate.WaitAsync(ct);
        try { return await LoadCaptchaAsync(ct); } finally { gate.Release(); }
    }
    /// <summary>
    /// Returns the portal's message whether or not login succeeded. Callers must read
    /// IsAuthenticated, which is true only when the message contains both the RFC and
    /// "Autenticado". A failed login does not reset the browser, so the captcha can be refreshed
    /// and tried again.
    /// </summary>
    public async Task<string> LoginWithPasswordAsync(string rfc, string password, string captcha, CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            var current = Page();
            await current.Locator("#rfc").FillAsync(rfc).WaitAsync(ct);
            await current.Locator("#password").FillAsync(password).WaitAsync(ct);
            await current.Locator("#userCaptcha").FillAsync(captcha).WaitAsync(ct);
            await current.Locator("#submit").ClickAsync().WaitAsync(ct);
            var message = await AuthenticationMessageAsync(rfc, ct);
            // Also starts the keep-alive page and loop when the message confirms the login.
            await UpdateAuthenticatedSessionAsync(message, rfc);
            return message;
        } finally { gate.Release(); }
    }
    /// <summary>
    /// Writes the certificate and key bytes to files inside the session profile, because the form's
    /// file inputs accept paths only. The finally block deletes both files whatever the outcome.
    /// </summary>
    public async Task<string> LoginWithCertificateAsync(string rfc, byte[] certificate, byte[] privateKey, string password, CancellationToken ct) {
        await gate.WaitAsync(ct);
        string? certificatePath = null;
        string? keyPath = null;
        try {
            try {
                var current = Page();
                // A null profile means StartAsync has not run or the session was reset.
                var credentialDirectory = Path.Combine(profile ?? throw new WorkflowException("La sesión SAT no está iniciada."), "credentials");
                Directory.CreateDirectory(credentialDirectory);
                certificatePath = Path.Combine(credentialDirectory, "certificate.cer");
                keyPath = Path.Combine(credentialDirectory, "private.key");
                await File.WriteAllBytesAsync(certificatePath, certificate, ct);
                await File.WriteAllBytesAsync(keyPath, privateKey, ct);
                // Opens the e.firma form. The certificate button exists in some renderings of the
                // form only, so it is awaited only when present.
                await current.Locator("#buttonFiel").ClickAsync().WaitAsync(ct);
                var certificateButton = current.Locator("#btnCertificate");
                if (await certificateButton.CountAsync().WaitAsync(ct)>0)
                    await certificateButton.WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = CredentialFormTimeoutMilliseconds })
                        .WaitAsync(ct);
                // File inputs are often hidden behind styled buttons, so only attachment to the
                // DOM is required, while the password box must be visible.
                await current.Locator("#fileCertificate").WaitForAsync(new() { State = WaitForSelectorState.Attached, Timeout = CredentialFormTimeoutMilliseconds })
                    .WaitAsync(ct);
                await current.Locator("#filePrivateKey").WaitForAsync(new() { State = WaitForSelectorState.Attached, Timeout = CredentialFormTimeoutMilliseconds })
                    .WaitAsync(ct);
                await current.Locator("#privateKeyPassword").WaitForAsync(new() { State = WaitForSelectorState.Visible, Timeout = CredentialFormTimeoutMilliseconds })
                    .WaitAsync(ct);
                // Fixed pauses give the portal's own scripts time to settle after each change
                // before the next field is touched.
                await Task.Delay(1000, ct);
                await AttachCredentialAsync(current, "#fileCertificate", certificatePath, "certificado .cer", ct);
                await Task.Delay(350, ct);
                await AttachCredentialAsync(current, "#filePrivateKey", keyPath, "llave privada .key", ct);
                await Task.Delay(350, ct);
                var passwordInput = current.Locator("#privateKeyPassword");
                // The value is read back because page scripts can clear or rewrite the field. A
                // mismatch aborts before anything is submitted.
                await passwordInput.FillAsync(password).WaitAsync(ct);
                var confirmedPassword = await passwordInput.InputValueAsync().WaitAsync(ct);
                if (!string.Equals(confirmedPassword, password, StringComparison.Ordinal))
                    throw new WorkflowException("El formulario del SAT no conservó la contraseña de la e.firma.");
                await Task.Delay(350, ct);
                // A validation message that is already showing, for example about a rejected file,
                // is surfaced as the error instead of submitting.
                var visibleError = await VisibleAuthenticationErrorAsync(current, ct);
                if (!string.IsNullOrWhiteSpace(visibleError)) throw new WorkflowException(visibleError);
                // Re-checks both attachments and the password after the last pause, since the form
                // may clear them once its validation has run.
                await EnsureCredentialAttachedAsync(current, "#fileCertificate", "certificado .cer", ct);
                await EnsureCredentialAttachedAsync(current, "#filePrivateKey", "llave privada .key", ct);
                var retainedPassword = await passwordInput.InputValueAsync().WaitAsync(ct);
                if (string.IsNullOrWhiteSpace(retainedPassword))
                    throw new WorkflowException("El formulario del SAT eliminó la contraseña de la e.firma antes de enviarla.");
                var submit = current.Locator("#submit");
                // The submit button stays disabled until the portal accepts all three credentials,
                // so a disabled button means one of them was refused.
                if (!await submit.IsEnabledAsync().WaitAsync(ct)) {
                    throw new WorkflowException("El SAT no habilitó el acceso con e.firma después de cargar las credenciales.");
                }
                // Clicks through the DOM rather than Playwright's click, which skips Playwright's
                // visibility and stability waits on the button.
                await submit.EvaluateAsync("element => element.click()").WaitAsync(ct);
                var message = await AuthenticationMessageAsync(rfc, ct);
                await UpdateAuthenticatedSessionAsync(message, rfc);
                return message;
            } catch (OperationCanceledException) { throw; }
            catch (WorkflowException) { throw; }
            catch (Exception exception) {
                // For unexpected errors, the portal's own visible message is preferred. Reading it
                // uses no cancellation and ignores its own failures, and the shortened exception
                // text is the fallback.
                var visibleError = "";
                try { visibleError = await VisibleAuthenticationErrorAsync(Page(), CancellationToken.None); }
                catch { }
                throw new WorkflowException(string.IsNullOrWhiteSpace(visibleError)
                    ? "El SAT no permitió completar el acceso con e.firma. " + Brief(exception.Message)
                    : visibleError);
            }
        } finally {
            // Credential files are removed on success, failure and cancellation alike, and the
            // gate is released only after that.
            if (certificatePath is not null) TryDelete(certificatePath);
            if (keyPath is not null) TryDelete(keyPath);
            gate.Release();
        }
    }
    /// <summary>
    /// Searches one portal by date ranges, or by UUIDs when the filter lists any. It returns the
    /// de-duplicated documents plus warnings for ranges that failed or stayed capped. Session
    /// expiry and cancellation propagate, and other unexpected errors become WorkflowException.
    /// </summary>
    public async Task<SatPortalSearchResult> SearchAsync(SatDownloadFilter filter, IProgress<SatDownloadProgress>? progress, SatRetentionPendingSelector? selectRetentionPending, CancellationToken ct) {
        await gate.WaitAsync(ct);
        // Any portal name other than "Facturas" is treated as the retention portal, both here and
        // in the range loop below.
        var retentionPortal = filter.Portal!="Facturas";
        try {
            RequireAuthenticatedSession();
            var result = new List<SatPortalDocument>();
            // A UUID list bypasses the range planner. The finally block still runs, so a retention
            // filter with UUIDs still navigates back to the CFDI portal.
            if (filter.Uuids is { Count:>0 })
                return await SearchInvoiceUuidsCoreAsync(filter.Direction, filter.Uuids, filter.VoucherType, progress, ct);
            // A linked list lets split sub-ranges be pushed to the front and processed before the
            // remaining planned ranges.
            var pending = new LinkedList<SatPortalQueryRange>(filter.Portal=="Facturas"
                ? SatDownloadRangePlanner.CreateInvoice(filter)
                : SatDownloadRangePlanner.CreateRetention(filter));
            var warnings = new List<SatPortalSearchWarning>();
            var completed = 0;
            while (pending.First is { } node) {
                ct.ThrowIfCancellationRequested();
                var chunk = node.Value;
                pending.RemoveFirst();
                // Total equals done plus waiting plus the current range. With 2 done and 3
                // waiting, this reports step 3 of 6.
                progress?.Report(new(
                    "search", QueryLabel(chunk),
                    completed+1, completed+pending.Count+1));
                PortalSlice slice;
                try {
                    slice = filter.Portal=="Facturas"
                        ? await SearchInvoicesAsync(filter, chunk, ct)
                        : await SearchRetentionsAsync(filter, chunk, ct);
                } catch (SatSessionExpiredException) {
                    // An expired session ends the whole search so the caller can sign in again.
                    throw;
                } catch (WorkflowException exception) {
                    // A range that still fails after its retries stops the loop with break.
                    // Documents from earlier ranges are kept, and later ranges are not attempted.
                    var message = $"El SAT no permitió completar {RangeLabel(chunk)} después de los reintentos. " +
                        $"Se conservarán y procesarán los XML obtenidos previamente. {Brief(exception.Message)}";
                    warnings.Add(new(chunk.From, chunk.To, message));
                    progress?.Report(new("recover", message, completed, completed+pending.Count+1));
                    break;
                }
                completed++;
                // Limited means the row count reached the portal cap, so the range may be missing
                // documents.
                if (slice.Limited) {
                    var split = filter.Portal=="Facturas"
                        ? SatDownloadRangePlanner.SplitLimitedInvoice(chunk)
                        : SatDownloadRangePlanner.SplitLimitedRetention(chunk);
                    if (split.Count>0) {
                        progress?.Report(new(
                            "limit", $"El SAT confirmó el límite de 500 registros para {RangeLabel(chunk)}. La consulta se dividirá en {split.Count:N0} intervalos.",
                            completed, completed+pending.Count+split.Count));
                        // Inserting in reverse keeps the order. A split into a, b, c adds c, then
                        // b, then a, so the queue becomes a, b, c followed by the rest. continue
                        // drops this capped slice, because its sub-ranges query the same period
                        // again.
                        for (var index=split.Count-1; index>=0; index--) pending.AddFirst(split[index]);
                        continue;
                    }
                    // When the planner cannot split further, the capped rows are kept and a
                    // warning is recorded. slice.Message is the portal's limit notice or an empty
                    // string.
                    warnings.Add(new(
                        chunk.From,
                        chunk.To,
                        string.IsNullOrWhiteSpace(slice.Message)
                            ? "El SAT mantuvo el límite de 500 registros en el intervalo mínimo configurado. Consulta este intervalo mediante Descarga XML WS SAT."
                            : slice.Message + " El intervalo no se dividirá por minutos o segundos; consulta el periodo mediante Descarga XML WS SAT."));
                }
                if (filter.Portal!="Facturas") {
                    // Without a selector every row counts as pending. Otherwise the callback
                    // decides, for example by skipping documents already stored, and its set is
                    // matched ignoring case.
                    var confirmedPending = selectRetentionPending is null
                        ? slice.Documents.Select(x=>x.folioFiscal).ToHashSet(StringComparer.OrdinalIgnoreCase)
                        : await selectRetentionPending(slice.Documents, ct);
                    foreach (var document in slice.Documents) {
                        // Every retention row gets a known status, so later stages can tell rows
                        // that were checked and found not pending apart from rows that were never
                        // checked.
                        document.PendingStatusKnown = true;
                        document.PendingDownload = confirmedPending.Contains(document.folioFiscal);
                    }
                    var pendingDocuments = slice.Documents.Where(x=>x.PendingDownload).ToArray();
                    progress?.Report(new(
                        "validate",
                        $"{pendingDocuments.Length:N0} de {slice.Documents.Count:N0} Retenciones están pendientes de descarga.",
                        pendingDocuments.Length,
                        slice.Documents.Count));
                    // Downloads must run right after the search, while this result table is still
                    // on the page, because DownloadRetentionAsync finds each button by row index.
                    var retentionFailures = await DownloadRetentionRowsAsync(pendingDocuments, progress, ct);
                    if (retentionFailures>0)
                        warnings.Add(new(
                            chunk.From,
                            chunk.To,
                            $"{retentionFailures:N0} XML de Retenciones no pudieron descargarse desde la tabla visible del SAT."));
                }
                result.AddRange(slice.Documents);
            }
            // Overlapping or split ranges can return the same folio more than once. Per folio,
            // compared ignoring case, the copy with a local file wins, then a pending one, then
            // the first seen.
            var rows = result
                .GroupBy(x => x.folioFiscal, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.FirstOrDefault(document=>!string.IsNullOrWhiteSpace(document.LocalPath))
                    ?? x.FirstOrDefault(document=>document.PendingDownload)
                    ?? x.First())
                .ToArray();
            return new(rows, warnings);
        } catch (OperationCanceledException) {
            throw;
        } catch (SatSessionExpiredException) {
            throw;
        } catch (WorkflowException) {
            throw;
        } catch (Exception exception) {
            throw new WorkflowException($"No fue posible completar la consulta de {filter.Direction} en el portal de {(retentionPortal?"Retenciones":"CFDI")}. Detalle: {Brief(exception.Message)}");
        } finally {
            // After any retention query, the main page goes back to the CFDI portal, provided the
            // session is still authenticated and the page is open. Errors there are ignored so
            // they cannot hide the search result or its exception.
            if (retentionPortal && authenticated && page is not null && !page.IsClosed) {
                progress?.Report(new(
                    "navigate",
                    "Regresando al portal de CFDI…",
                    0,
                    0));
                try { await ReturnToInvoicePortalAsync(filter.Direction); } catch { }
            }
            gate.Release();
        }
    }
    /// <summary>
    /// Public UUID search over every voucher type. It has the same session check and exception
    /// mapping as SearchAsync.
    /// </summary>
    public async Task<SatPortalSearchResult> SearchInvoicesByUuidAsync(string direction, IReadOnlyList<string> uuids, IProgress<SatDownloadProgress>? progress, CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            RequireAuthenticatedSession();
            return await SearchInvoiceUuidsCoreAsync(direction, uuids, "Todos", progress, ct);
        } catch (OperationCanceledException) {
            throw;
        } catch (SatSessionExpiredException) {
            throw;
        } catch (WorkflowException) {
            throw;
        } catch (Exception exception) {
            throw new WorkflowException($"No fue posible completar la búsqueda de UUID en {direction}. Detalle: {Brief(exception.Message)}");
        } finally {
            gate.Release();
        }
    }
    private async Task<SatPortalSearchResult> SearchInvoiceUuidsCoreAsync(
        string direction,
        IReadOnlyList<string> source,
        string voucher,
        IProgress<SatDownloadProgress>? progress,
        CancellationToken ct)
    {
        // Blank entries are dropped and duplicates collapse ignoring case, keeping the first
        // spelling. For example, "A", "a" and " " become just "A".
        var uuids = source.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var result = new List<SatPortalDocument>();
        var warnings = new List<SatPortalSearchWarning>();
        // Unlike range searches, one failed UUID adds a warning and the loop moves on to the next
        // one.
        for (var index=0; index<uuids.Length; index++) {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new(
                "search",
                "Consultando UUID " + uuids[index] + " en " + direction,
                index + 1,
                uuids.Length));
            try {
                result.AddRange(await SearchInvoiceUuidAsync(direction, uuids[index], voucher, ct));
            } catch (SatSessionExpiredException) {
                throw;
            } catch (WorkflowException exception) {
                var message =
                    $"No fue posible consultar el UUID {uuids[index]} después de los reintentos; " +
                    $"se continuará con el siguiente. {Brief(exception.Message)}";
                // Warnings carry a period, and a UUID has none, so today's date fills both ends.
                warnings.Add(new(DateTime.Today, DateTime.Today, message));
                progress?.Report(new("recover", message, index + 1, uuids.Length));
            }
        }
        return new(result, warnings);
    }
    /// <summary>
    /// Returns validated XML bytes for a document. It reads the file saved during a retention
    /// search when LocalPath is set, and otherwise downloads the portal link with the browser's
    /// cookies.
    /// </summary>
    public async Task<byte[]> ReadXmlAsync(SatPortalDocument document, CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            RequireAuthenticatedSession();
            if (!string.IsNullOrWhiteSpace(document.LocalPath)) {
                // GetFullPath resolves relative segments such as ".." before the root check, so a
                // path cannot step outside the allowed folders by traversal.
                var path = Path.GetFullPath(document.LocalPath);
                var downloadRoot = Path.GetFullPath(
                    staging ?? throw new WorkflowException("No existe una carpeta temporal de descarga."));
                // When retentionStaging is null the second check repeats the download root.
                var retentionRoot = Path.GetFullPath(retentionStaging ?? downloadRoot);
                if (!IsUnderRoot(path, downloadRoot) && !IsUnderRoot(path, retentionRoot))
                    throw new WorkflowException(
                        "El archivo SAT está fuera de la carpeta temporal permitida.");
                var localData = await File.ReadAllBytesAsync(path, ct);
                ValidateXml(localData, document.folioFiscal);
                return localData;
            }
            // Only absolute links whose host ends in ".sat.gob.mx" are fetched. A row without a
            // download link fails here.
            if (!Uri.TryCreate(document.LinkDescarga, UriKind.Absolute, out var uri) || !uri.Host.EndsWith(".sat.gob.mx", StringComparison.OrdinalIgnoreCase))
                throw new WorkflowException("El SAT no proporcionó un enlace válido para " + document.folioFiscal + ".");
            var cookies = await (context ?? throw new WorkflowException("La sesión SAT ya no está disponible.")).CookiesAsync().WaitAsync(ct);
            // The handler's own cookie store is disabled, and every cookie of the browser context
            // is joined into one Cookie header instead, so the request carries the logged-in
            // session.
            using var handler=new HttpClientHandler{UseCookies=false,AllowAutoRedirect=true};
            using var client=new HttpClient(handler){Timeout=TimeSpan.FromMinutes(2)};
            using var request=new HttpRequestMessage(HttpMethod.Get,uri);
            request.Headers.TryAddWithoutValidation("Cookie",string.Join("; ",cookies.Select(x=>x.Name+"="+x.Value)));
            using var response=await client.SendAsync(request,HttpCompletionOption.ResponseContentRead,ct);
            // 401 and 403 mean the session is gone. Other error statuses throw
            // HttpRequestException from EnsureSuccessStatusCode.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                throw new SatSessionExpiredException("La sesión del SAT expiró durante la descarga.");
            response.EnsureSuccessStatusCode();
            var data=await response.Content.ReadAsByteArrayAsync(ct);
            // An HTML body instead of XML is treated as the portal sending its login page, so it
            // is reported as an expired session rather than a parse error.
            if (response.Content.Headers.ContentType?.MediaType?.Contains("html", StringComparison.OrdinalIgnoreCase)==true)
                throw new SatSessionExpiredException("La sesión del SAT expiró durante la descarga.");
            ValidateXml(data,document.folioFiscal);
            return data;
        } finally{ gate.Release(); }
    }
    /// <summary>
    /// Public teardown that waits for any running operation before closing the browser and deleting
    /// the profile.
    /// </summary>
    public async Task ResetAsync(CancellationToken ct) { await gate.WaitAsync(ct); try { await ResetCoreAsync(); } finally { gate.Release(); } }

    private async Task<byte[]> LoadCaptchaAsync(CancellationToken ct) {
        await NavigateToLoginAsync(ct);
        return await ReadCaptchaAsync(ct);
    }
    private Task NavigateToLoginAsync(CancellationToken ct) => NavigateAndValidateAsync(
        Page(),
        InvoiceBase + "/",
        ct);
    /// <summary>
    /// Accepts only an inline data URI on the captcha image and returns the decoded payload after
    /// the comma. A linked image or a missing src throws WorkflowException.
    /// </summary>
    private async Task<byte[]> ReadCaptchaAsync(CancellationToken ct) {
        var current = Page();
        var image = current.Locator("#divCaptcha img").First;
        await image.WaitForAsync(new() { State=WaitForSelectorState.Visible,Timeout=20000 }).WaitAsync(ct);
        var source = await image.GetAttributeAsync("src").WaitAsync(ct) ?? "";
        var match = Regex.Match(source, "^data:image/[^;]+;base64,(?<data>.+)$", RegexOptions.Singleline);
        if (!match.Success) throw new WorkflowException("El SAT no devolvió una imagen de captcha válida.");
        return Convert.FromBase64String(match.Groups["data"].Value);
    }
    /// <summary>
    /// Attaches the file and then confirms that the input reports a file name, so a silently
    /// rejected upload fails with the credential's label.
    /// </summary>
    private static async Task AttachCredentialAsync(IPage current, string selector, string path, string label, CancellationToken ct) {
        await current.Locator(selector).SetInputFilesAsync(path).WaitAsync(ct);
        await EnsureCredentialAttachedAsync(current, selector, label, ct);
    }
    /// <summary>
    /// An empty input value means the page cleared or refused the file. label names the credential
    /// in the error text.
    /// </summary>
    private static async Task EnsureCredentialAttachedAsync(
        IPage current,
        string selector,
        string label,
        CancellationToken ct) {
        var name = await current.Locator(selector).InputValueAsync().WaitAsync(ct);
        if (string.IsNullOrWhiteSpace(name))
            throw new WorkflowException("El formulario del SAT no aceptó el " + label + " configurado.");
    }
    /// <summary>
    /// Tries a persistent context on the session profile first. If Playwright or Edge rejects it,
    /// it launches a plain browser with a fresh context. Downloads go to the retention folder
    /// whenever it is set.
    /// </summary>
    private async Task LaunchEdgeAsync(CancellationToken ct) {
        var engine = playwright?.Chromium ?? throw new InvalidOperationException("Playwright no está disponible.");
        // Fixed window size and flags that suppress first-run, restore and notification prompts in
        // the headless Edge.
        var arguments = new[] {"--window-size=1920,1080","--disable-session-crashed-bubble","--disable-restore-session-state","--no-first-run","--no-default-browser-check","--disable-notifications"};
        try {
            context = await engine.LaunchPersistentContextAsync(profile!, new() { Channel="msedge",Headless=true,AcceptDownloads=true,DownloadsPath=retentionStaging??staging!,ViewportSize=new(){Width=1920,Height=1080},Args=arguments}).WaitAsync(ct);
        } catch (Exception persistentFailure) when (persistentFailure is PlaywrightException or InvalidOperationException) {
            try {
                browser = await engine.LaunchAsync(new() { Channel="msedge",Headless=true,DownloadsPath=retentionStaging??staging!,Args=arguments})
                    .WaitAsync(ct);
                context = await browser.NewContextAsync(new() { AcceptDownloads = true, ViewportSize = new() { Width = 1920, Height = 1080 } })
                    .WaitAsync(ct);
            } catch (Exception fallbackFailure) when (fallbackFailure is PlaywrightException or InvalidOperationException) {
                // When both attempts fail, both shortened reasons go into one message, and the
                // fallback exception is kept as the inner exception.
                throw new InvalidOperationException(
                    $"Edge rechazó el perfil temporal ({Brief(persistentFailure.Message)}); el contexto aislado también falló ({Brief(fallbackFailure.Message)}).",
                    fallbackFailure);
            }
        }
    }
    /// <summary>
    /// Polls every 200 ms until a result or the deadline, and returns the first of: the portal's
    /// authenticated label text, a synthetic "Autenticado" message naming the RFC when the search
    /// page is showing, or a visible error. The synthetic text contains both words that
    /// UpdateAuthenticatedSessionAsync checks for.
    /// </summary>
    private async Task<string> AuthenticationMessageAsync(
        string expectedRfc,
        CancellationToken ct,
        int timeoutMilliseconds = AuthenticationConfirmationTimeoutMilliseconds) {
        var current = Page();
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (DateTime.UtcNow < deadline) {
            ct.ThrowIfCancellationRequested();
            // Playwright errors while the page navigates after submit are ignored until the
            // deadline. After that the filter no longer matches and the error propagates.
            try {
                var label = current.Locator("#ctl00_LblRfcAutenticado");
                if (await label.CountAsync().WaitAsync(ct)>0 && await label.IsVisibleAsync().WaitAsync(ct)) {
                    return (await label.InnerTextAsync().WaitAsync(ct)).Trim();
                }
                if (await PortalIsAuthenticatedAsync(current, ct)) {
                    return "Autenticado " + expectedRfc;
                }
                var visibleError = await VisibleAuthenticationErrorAsync(current, ct);
                if (!string.IsNullOrWhiteSpace(visibleError))
                    return visibleError;
            }
            catch (PlaywrightException) when (DateTime.UtcNow < deadline) { }
            await Task.Delay(200, ct);
        }
        // After timing out, a portal or server error page throws, and the page gets one last check
        // before the timeout message is returned as text instead of being thrown.
        await ValidatePortalResponseAsync(current, null, ct);
        if (await PortalIsAuthenticatedAsync(current, ct)) return "Autenticado " + expectedRfc;
        var fallbackError = await VisibleAuthenticationErrorAsync(current, ct);
        return string.IsNullOrWhiteSpace(fallbackError)
            ? $"El portal del SAT no confirmó el acceso después de {timeoutMilliseconds / 1000} segundos."
            : fallbackError;
    }
    /// <summary>
    /// Counts as signed in only on the CFDI portal host, with no visible login form and at least
    /// one of the search-page controls present.
    /// </summary>
    private static async Task<bool> PortalIsAuthenticatedAsync(IPage current, CancellationToken ct) {
        if (!Uri.TryCreate(current.Url, UriKind.Absolute, out var address)
            || !address.Host.EndsWith("facturaelectronica.sat.gob.mx", StringComparison.OrdinalIgnoreCase))
            return false;
        var login = current.Locator("#rfc");
        if (await login.CountAsync().WaitAsync(ct)>0 && await login.IsVisibleAsync().WaitAsync(ct))
            return false;
        var portal = current.Locator(
            "#ctl00_MainContent_RdoFechas, #ctl00_MainContent_RdoFolioFiscal, #ctl00_MainContent_BtnBusqueda");
        return await portal.CountAsync().WaitAsync(ct)>0;
    }
    /// <summary>
    /// The retry wrappers run the whole navigate, fill and search sequence again on each attempt,
    /// so a retry always starts from a freshly loaded page.
    /// </summary>
    private Task<IReadOnlyList<SatPortalDocument>> SearchInvoiceUuidAsync(string direction, string uuid, string voucher, CancellationToken ct)
        => ExecuteQueryWithActionErrorRetryAsync(
            () => SearchInvoiceUuidOnceAsync(direction, uuid, voucher, ct), ct);
    private async Task<IReadOnlyList<SatPortalDocument>> SearchInvoiceUuidOnceAsync(string direction, string uuid, string voucher, CancellationToken ct) {
        var current = Page();
        await NavigateAndValidateAsync(current, InvoiceUrl(direction), ct);
        // Force checks the radio without Playwright's actionability waits. Voucher filtering then
        // applies to the matched row as in range searches.
        await current.Locator("#ctl00_MainContent_RdoFolioFiscal").CheckAsync(new(){Force=true}).WaitAsync(ct);
        await current.Locator("#ctl00_MainContent_TxtUUID").FillAsync(uuid).WaitAsync(ct);
        await ClickSearchAsync(current, "#ctl00_MainContent_BtnBusqueda", ct);
        return (await ExtractInvoicesAsync(voucher, ct)).Documents;
    }
    private Task<PortalSlice> SearchInvoicesAsync(SatDownloadFilter filter, SatPortalQueryRange range, CancellationToken ct)
        => ExecuteQueryWithActionErrorRetryAsync(
            () => SearchInvoicesOnceAsync(filter, range, ct), ct);
    /// <summary>
    /// Fills the invoice search form for one range and returns the extracted rows. The "Emitidos"
    /// and received pages use different controls for dates and times.
    /// </summary>
    private async Task<PortalSlice> SearchInvoicesOnceAsync(SatDownloadFilter filter, SatPortalQueryRange range, CancellationToken ct) {
        var from = range.From;
        var to = range.To;
        var current = Page();
        await NavigateAndValidateAsync(current, InvoiceUrl(filter.Direction), ct);
        var radio = current.Locator("#ctl00_MainContent_RdoFechas");
        // Checking the date radio triggers a postback, so it is awaited only when the radio
        // actually changes.
        if (!await radio.IsCheckedAsync().WaitAsync(ct)) { await radio.CheckAsync(new(){Force=true}).WaitAsync(ct); await WaitPostbackAsync(current,ct); }
        if (filter.Direction=="Emitidos") {
            // Date fields are set by script in day/month/year form. The slash in the format string
            // is the current culture's date separator.
            await SetInputAsync(current,"#ctl00_MainContent_CldFechaInicial2_Calendario_text",from.ToString("dd/MM/yyyy"),ct);
            await SetInputAsync(current,"#ctl00_MainContent_CldFechaFinal2_Calendario_text",to.ToString("dd/MM/yyyy"),ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFechaInicial2_DdlHora",from.Hour,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFechaInicial2_DdlMinuto",from.Minute,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFechaInicial2_DdlSegundo",from.Second,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFechaFinal2_DdlHora",to.Hour,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFechaFinal2_DdlMinuto",to.Minute,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFechaFinal2_DdlSegundo",to.Second,ct);
            await FillIfPresent(current,"#ctl00_MainContent_TxtRfcReceptor",filter.Rfc,ct);
            await FillIfPresent(current,"#ctl00_MainContent_TxtRfcTercero",filter.ThirdPartyRfc,ct);
        } else {
            // Year and month each cause a postback that rebuilds the dependent selects, so each
            // change is awaited before the next one.
            await SelectAsync(current,"#DdlAnio",from.Year,ct); await WaitPostbackAsync(current,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlMes",from.Month,ct); await WaitPostbackAsync(current,ct);
            // Whole-month ranges leave the day select unset. SelectReceivedDayAsync already sets
            // the times and runs a search, and the times are set again below before the final
            // search.
            if (!range.WholeMonth)
                await SelectReceivedDayAsync(current,from,to,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlHora",from.Hour,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlMinuto",from.Minute,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlSegundo",from.Second,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlHoraFin",to.Hour,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlMinutoFin",to.Minute,ct);
            await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlSegundoFin",to.Second,ct);
            await FillIfPresent(current,"#ctl00_MainContent_TxtRfcReceptor",filter.Rfc,ct);
        }
        if (InvoiceComplements.TryGetValue(filter.Complement,out var complement)) await SelectAsync(current,"#ddlComplementos",complement,ct);
        if (filter.Status!="Todos") await SelectAsync(current,"#ctl00_MainContent_DdlEstadoComprobante",filter.Status=="Vigente"?1:0,ct);
        await ClickSearchAsync(current,"#ctl00_MainContent_BtnBusqueda",ct);
        return await ExtractInvoicesAsync(filter.VoucherType, ct);
    }
    private Task<PortalSlice> SearchRetentionsAsync(SatDownloadFilter filter, SatPortalQueryRange range, CancellationToken ct)
        => ExecuteQueryWithActionErrorRetryAsync(
            () => SearchRetentionsOnceAsync(filter, range, ct), ct);
    /// <summary>
    /// Retention counterpart of SearchInvoicesOnceAsync. "Emitidos" uses two date fields, while
    /// received retentions use year, month and optional day selects. Both directions share the time
    /// selects.
    /// </summary>
    private async Task<PortalSlice> SearchRetentionsOnceAsync(SatDownloadFilter filter, SatPortalQueryRange range, CancellationToken ct) {
        var from = range.From;
        var to = range.To;
        var current = Page(); var url = filter.Direction=="Emitidos" ? RetentionBase + "/ConsultaEmisor" : RetentionBase + "/ConsultaReceptor";
        await NavigateAndValidateAsync(current,url,ct); var radio = current.Locator("#rbtnFiltros");
        // On this portal the filter radio is checked without waiting for a postback.
        if (!await radio.IsCheckedAsync().WaitAsync(ct)) await radio.CheckAsync(new(){Force=true}).WaitAsync(ct);
        if (filter.Direction=="Emitidos") {
            await SetInputAsync(current,"#fecIniEmi",from.ToString("dd/MM/yyyy"),ct);
            await SetInputAsync(current,"#fecFinEmi",to.ToString("dd/MM/yyyy"),ct);
            await FillIfPresent(current,"#txtReceptor",filter.Rfc,ct);
        } else {
            // The year is matched by its plain digits, while months, days and times are matched by
            // their two-digit text.
            await SelectRetentionAsync(current,"#selAnio",from.Year,false,ct);
            await SelectRetentionAsync(current,"#selMes",from.Month,true,ct);
            if (!range.WholeMonth)
                await SelectRetentionAsync(current,"#selDia",from.Day,true,ct);
            await FillIfPresent(current,"#txtEmisor",filter.Rfc,ct);
        }
        await SelectRetentionAsync(current,"#selHorIni",from.Hour,true,ct); await SelectRetentionAsync(current,"#selMinIni",from.Minute,true,ct); await SelectRetentionAsync(current,"#selSegIni",from.Second,true,ct);
        await SelectRetentionAsync(current,"#selHorFin",to.Hour,true,ct); await SelectRetentionAsync(current,"#selMinFin",to.Minute,true,ct); await SelectRetentionAsync(current,"#selSegFin",to.Second,true,ct);
        if (RetentionComplements.TryGetValue(filter.Complement,out var complement))
            await SelectRetentionValueAsync(current,"#ddlComplementos",complement,ct);
        await ClickRetentionSearchAsync(current,ct); return await ExtractRetentionsAsync(ct);
    }
    /// <summary>
    /// Reads the CFDI result table. The script skips the first body row, which is the header, and
    /// anchors each row on the first cell that looks like a UUID, because the number of leading
    /// cells varies. Rows without a UUID are dropped.
    /// </summary>
    private async Task<PortalSlice> ExtractInvoicesAsync(string voucherType, CancellationToken ct) {
        var current = Page();
        var noResults = current.Locator("#ctl00_MainContent_PnlNoResultados");
        var notice = await LimitNoticeAsync(current, ct);
        // Also captures the onclick attribute of the row's download or acknowledgement span, from
        // which DownloadUrl takes the link.
        var raw = await current.EvaluateAsync<RawInvoice[]>("() => Array.from(document.querySelectorAll('#ctl00_MainContent_tblResult tbody > tr')).slice(1).map(tr => { const values=Array.from(tr.querySelectorAll('td')).map(td=>td.innerText.trim()); const start=values.findIndex(v=>/^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$/.test(v)); const span=tr.querySelector(\"span[id*='BtnDescarga'],span[id*='BtnRecuperaAcuseFinal']\"); return {values,start,onclick:span?.getAttribute('onclick')||''}; }).filter(x=>x.start>=0)").WaitAsync(ct) ?? [];
        // An empty table with the visible no-results panel is a normal empty range, never a capped
        // one.
        if (raw.Length == 0 && await noResults.CountAsync().WaitAsync(ct) > 0 && await noResults.IsVisibleAsync().WaitAsync(ct))
            return new(Array.Empty<SatPortalDocument>(), false, notice);
        var rows = new List<SatPortalDocument>();
        foreach (var item in raw) {
            var values = item.Values;
            var start = item.Start;
            // Columns are read at fixed offsets after the UUID cell. At returns "" for missing
            // cells, so short rows still produce documents.
            var efecto = At(values, start + 9);
            if (voucherType != "Todos" && !efecto.Equals(voucherType, StringComparison.OrdinalIgnoreCase)) continue;
            if (voucherType == "Todos" && efecto.Equals("Traslado", StringComparison.OrdinalIgnoreCase)) continue;
            // Relative links resolve against the invoice portal root. A row without a download
            // span gets an empty link, which ReadXmlAsync rejects.
            var partialUrl = DownloadUrl(item.Onclick);
            rows.Add(new() {
                LinkDescarga = partialUrl.Length == 0 ? "" : new Uri(new(InvoiceBase + "/"), partialUrl).AbsoluteUri,
                folioFiscal=At(values,start), rfcEmisor=At(values,start+1), nombreEmisor=At(values,start+2),
                rfcReceptor=At(values,start+3), nombreReceptor=At(values,start+4), fechaEmision=At(values,start+5),
                fechaCertificacion=At(values,start+6), pac=At(values,start+7), total=At(values,start+8),
                efecto=efecto, estatusCancelacion=At(values,start+10), estadoComprobante=At(values,start+11),
                estatusProcesoCan=At(values,start+12), fechaProcesoCan=At(values,start+13), rfcProcesoCan=At(values,start+14)
            });
        }
        // The cap is judged on the raw row count before voucher filtering, because the portal's
        // cap applies to the rows it returned.
        return new(rows, SatDownloadRangePlanner.IsInvoiceResultLimited(raw.Length), notice);
    }
    /// <summary>
    /// Reads the retention result table. A hidden table gives an empty, uncapped slice.
    /// </summary>
    private async Task<PortalSlice> ExtractRetentionsAsync(CancellationToken ct) {
        var current = Page();
        var notice = await LimitNoticeAsync(current, ct);
        var table = current.Locator("#divRetenciones");
        if (!await table.IsVisibleAsync().WaitAsync(ct)) return new(Array.Empty<SatPortalDocument>(), false, notice);
        // index is the row's position among all body rows before the filter for at least ten
        // cells, which matches the Nth lookup DownloadRetentionAsync uses on the same selector.
        var data = await current.EvaluateAsync<RawRetention[]>("""
            () => Array.from(document.querySelectorAll('#divRetenciones tbody > tr')).map((tr,index)=>({index,values:Array.from(tr.querySelectorAll('td')).map(td=>td.innerText.trim())})).filter(x=>x.values.length>=10)
            """).WaitAsync(ct) ?? [];
        // Cells sit at fixed positions. Efecto is always "R", and a status of "Activo" maps to
        // "Vigente" while any other or missing value maps to "Cancelado".
        var rows = data.Select(row => { var x=row.Values; return new SatPortalDocument { PortalRowIndex=row.Index,folioFiscal=At(x,2),rfcEmisor=At(x,3),nombreEmisor=At(x,4),rfcReceptor=At(x,5),nombreReceptor=At(x,6),fechaEmision=At(x,7),fechaCertificacion=At(x,8),pac=At(x,9),total=At(x,10),efecto="R",estadoComprobante=At(x,11).Equals("Activo",StringComparison.OrdinalIgnoreCase)?"Vigente":"Cancelado"}; }).ToList();
        return new(rows, SatDownloadRangePlanner.IsRetentionResultLimited(data.Length), notice);
    }
    /// <summary>
    /// Downloads each pending row in turn and returns the number of failures. Each row ends with
    /// either LocalPath set and an empty error, or an empty LocalPath and an error text.
    /// </summary>
    private async Task<int> DownloadRetentionRowsAsync(
        IReadOnlyList<SatPortalDocument> rows,
        IProgress<SatDownloadProgress>? progress,
        CancellationToken ct)
    {
        var failures = 0;
        for (var index=0; index<rows.Count; index++) {
            var row = rows[index];
            ct.ThrowIfCancellationRequested();
            progress?.Report(new(
                "download",
                "Descargando Retención " + row.folioFiscal + " desde la tabla del SAT",
                index + 1,
                rows.Count));
            // Session expiry and caller cancellation stop the loop. A cancellation caused by the
            // download's own 30 s timeout, with the caller's token untouched, counts as an
            // ordinary failure.
            try {
                row.LocalPath = await DownloadRetentionAsync(row.folioFiscal, row.PortalRowIndex, ct);
                row.LocalDownloadError = "";
            } catch (SatSessionExpiredException) {
                throw;
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch (Exception exception) {
                // Failures are counted and reported as skipped so the remaining rows are still
                // attempted.
                failures++;
                row.LocalPath = "";
                row.LocalDownloadError = "El portal de Retenciones no permitió descargar el XML: " + Brief(exception.Message);
                progress?.Report(new(
                    "skip",
                    "No se pudo descargar " + row.folioFiscal + ": " + Brief(exception.Message),
                    index + 1,
                    rows.Count));
            }
        }
        return failures;
    }
    /// <summary>
    /// Clicks the XML button in the result row at rowIndex and saves the browser download as the
    /// UUID's file in the retention folder. The result table must still be on the page.
    /// </summary>
    private async Task<string> DownloadRetentionAsync(string uuid, int rowIndex, CancellationToken ct) {
        var button = Page()
            .Locator("#divRetenciones tbody > tr")
            .Nth(rowIndex)
            .Locator("a[title*='XML'],a[title*='Descargar'],span[id^='BtnDescarga'],span[id^='descargarCfdi']")
            .First;
        // The first matching link or span in the row is used, and it must be visible.
        if (!await button.IsVisibleAsync().WaitAsync(ct))
            throw new WorkflowException("La fila visible de " + uuid + " no contiene el botón de descarga XML.");
        var activeContext = context ?? throw new WorkflowException("La sesión SAT ya no está disponible.");
        var destination = retentionStaging ?? throw new WorkflowException("No existe la carpeta temporal de Retenciones.");
        Directory.CreateDirectory(destination);
        // Clears leftover files with no extension whose whole name is a GUID before and after each
        // download.
        CleanupRetentionDownloadArtifacts(destination);
        // Safe strips the hyphens, so each UUID always maps to the same file name.
        var target = Path.Combine(destination, Safe(uuid) + ".xml");
        // A file already saved for this UUID is reused when it validates. An invalid one is
        // deleted and downloaded again.
        if (File.Exists(target)) {
            try {
                ValidateXml(await File.ReadAllBytesAsync(target, ct), uuid);
                return target;
            } catch (WorkflowException) {
                TryDelete(target);
            }
        }
        // The handler is attached before the click so the download event cannot fire unobserved.
        // TrySetResult keeps only the first download, and asynchronous continuations keep the
        // awaiting code off the event thread.
        var completion = new TaskCompletionSource<IDownload>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        void Handler(object? sender, IDownload download) => completion.TrySetResult(download);
        activeContext.Download += Handler;
        try {
            await button.EvaluateAsync("element => element.click()").WaitAsync(ct);
            // A linked 30-second limit covers both the start of the download and its failure
            // check.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            IDownload download;
            try {
                download = await completion.Task.WaitAsync(timeout.Token);
            } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
                // Reached only when the 30-second limit expires while the caller's token is still
                // live, and reported as the portal not starting the download.
                throw new WorkflowException("El portal de Retenciones no inició la descarga del XML " + uuid + ".");
            }
            // An empty or null failure means the browser completed the download.
            var failure = await download.FailureAsync().WaitAsync(timeout.Token);
            if (!string.IsNullOrWhiteSpace(failure))
                throw new WorkflowException("Edge rechazó la descarga del XML " + uuid + ": " + failure);
            // Any old target is removed first, so the size and XML checks below can only pass for
            // the file that was just saved.
            TryDelete(target);
            await download.SaveAsAsync(target).WaitAsync(ct);
            if (!File.Exists(target) || new FileInfo(target).Length == 0L)
                throw new WorkflowException($"El archivo XML {uuid} no fue escrito en {destination}.");
            ValidateXml(await File.ReadAllBytesAsync(target, ct), uuid);
            try {
                // Deletes the browser's own copy when it is not the target, and ignores Playwright
                // errors while doing so.
                var originalPath = await download.PathAsync().WaitAsync(timeout.Token);
                if (!string.IsNullOrWhiteSpace(originalPath)
                    && !Path.GetFullPath(originalPath).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    TryDelete(originalPath);
            } catch (PlaywrightException) { }
            CleanupRetentionDownloadArtifacts(destination);
            return target;
        } finally {
            // Always detaches the handler, so later downloads do not complete this method's task.
            activeContext.Download -= Handler;
        }
    }
    /// <summary>
    /// Deletes only top-level files with no extension whose whole name parses as a GUID. XML files
    /// and other names are kept.
    /// </summary>
    private static void CleanupRetentionDownloadArtifacts(string directory) {
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)) {
            if (Path.GetExtension(file).Length == 0 && Guid.TryParse(Path.GetFileName(file), out _))
                TryDelete(file);
        }
    }
    /// <summary>
    /// Any direction other than "Emitidos" goes to the received-invoices page.
    /// </summary>
    private static string InvoiceUrl(string direction) => direction == "Emitidos" ? InvoiceBase + "/ConsultaEmisor.aspx" : InvoiceBase + "/ConsultaReceptor.aspx";
    /// <summary>
    /// Force-clicks the search button, waits for the ASP.NET postback, then checks the page for
    /// portal and server errors and for a returned login form, in that order.
    /// </summary>
    private async Task ClickSearchAsync(IPage current, string selector, CancellationToken ct) {
        await current.Locator(selector).ClickAsync(new() { Force = true }).WaitAsync(ct);
        await WaitPostbackAsync(current, ct);
        await ValidatePortalResponseAsync(current, null, ct);
        await EnsureSessionActiveAsync(current, ct);
    }
    /// <summary>
    /// Resolves at once on pages without the Sys script object. Otherwise it polls every 200 ms
    /// until no async postback is running, for up to 60 seconds.
    /// </summary>
    private static async Task WaitPostbackAsync(IPage page, CancellationToken ct) => await page.WaitForFunctionAsync("() => typeof Sys === 'undefined' || !Sys.WebForms.PageRequestManager.getInstance().get_isInAsyncPostBack()", null, new() { Timeout = 60000, PollingInterval = 200 }).WaitAsync(ct);
    /// <summary>
    /// Removes the disabled attribute and sets the value directly, then fires input and change so
    /// the page's handlers see the new date.
    /// </summary>
    private static async Task SetInputAsync(IPage page, string selector, string value, CancellationToken ct) => await page.Locator(selector).EvaluateAsync("""
        (el,value)=>{el.removeAttribute('disabled');el.value=value;el.dispatchEvent(new Event('input',{bubbles:true}));el.dispatchEvent(new Event('change',{bubbles:true}));}
        """, value).WaitAsync(ct);
    /// <summary>
    /// Selects by option value using the number's text. Hour 7 selects value "7", and a complement
    /// selects its decimal value.
    /// </summary>
    private static async Task SelectAsync(IPage page, string selector, object value, CancellationToken ct) => await page.Locator(selector).SelectOptionAsync(value.ToString() ?? "").WaitAsync(ct);
    /// <summary>
    /// Picks the received day by its two-digit label, so day 5 selects "05". It then sets the
    /// times, runs a search, selects the day again, and reads it back before returning.
    /// </summary>
    private async Task SelectReceivedDayAsync(IPage current, DateTime from, DateTime to, CancellationToken ct) {
        var label = from.Day.ToString("D2", CultureInfo.InvariantCulture);
        await current.Locator("#ctl00_MainContent_CldFecha_DdlDia").SelectOptionAsync(new SelectOptionValue(){Label=label}).WaitAsync(ct);
        await WaitPostbackAsync(current, ct);
        await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlHora",from.Hour,ct);
        await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlMinuto",from.Minute,ct);
        await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlSegundo",from.Second,ct);
        await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlHoraFin",to.Hour,ct);
        await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlMinutoFin",to.Minute,ct);
        await SelectAsync(current,"#ctl00_MainContent_CldFecha_DdlSegundoFin",to.Second,ct);
        await ClickSearchAsync(current,"#ctl00_MainContent_BtnBusqueda",ct);

        // The day is selected again after that search because the postback can reset the select.
        // The extra half-second pause lets the page settle before the read-back.
        await current.Locator("#ctl00_MainContent_CldFecha_DdlDia").SelectOptionAsync(new SelectOptionValue(){Label=label}).WaitAsync(ct);
        await WaitPostbackAsync(current, ct);
        await Task.Delay(500, ct);

        // The select may hold either the padded or the plain number, so both "05" and "5" are
        // accepted for day 5. Any other value throws, which the retry wrapper treats as
        // recoverable.
        var confirmed=await current.Locator("#ctl00_MainContent_CldFecha_DdlDia").InputValueAsync().WaitAsync(ct);
        if (!confirmed.Equals(label,StringComparison.OrdinalIgnoreCase)
            && !confirmed.Equals(from.Day.ToString(CultureInfo.InvariantCulture),StringComparison.OrdinalIgnoreCase))
            throw new WorkflowException("El portal del SAT no conservó el día " + label + " en la consulta de Recibidos.");
    }
    /// <summary>
    /// Matches an option by value in either form, or by text in the form twoDigits asks for, then
    /// sets it and fires the change events. For 3 with twoDigits, value "3", value "03" or text
    /// "03" match.
    /// </summary>
    private static async Task SelectRetentionAsync(IPage page, string selector, int value, bool twoDigits, CancellationToken ct) {
        var raw = value.ToString(CultureInfo.InvariantCulture);
        var padded = value.ToString("D2", CultureInfo.InvariantCulture);
        if (!await page.EvaluateAsync<bool>("""
            args => {
                const select = document.querySelector(args.selector);
                if (!select) return false;
                const option = Array.from(select.options).find(item =>
                    item.value === args.raw || item.value === args.padded || item.text.trim() === (args.twoDigits ? args.padded : args.raw));
                if (!option) return false;
                select.value = option.value;
                select.dispatchEvent(new Event('input', { bubbles: true }));
                select.dispatchEvent(new Event('change', { bubbles: true }));
                return true;
            }
            """, new { selector, raw, padded, twoDigits }).WaitAsync(ct))
            throw new WorkflowException($"El portal de Retenciones no aceptó el valor {raw} para {selector}.");
    }
    /// <summary>
    /// Playwright returns the values it selected, and an empty list means no option had this value.
    /// </summary>
    private static async Task SelectRetentionValueAsync(IPage page, string selector, long value, CancellationToken ct) {
        var selected = await page.Locator(selector).SelectOptionAsync(value.ToString(CultureInfo.InvariantCulture)).WaitAsync(ct);
        if (selected.Count==0) throw new WorkflowException("El portal de Retenciones no aceptó el complemento seleccionado.");
    }
    /// <summary>
    /// Clicks the "Buscar CFDI" button found by its text, then pauses 1.5 s before waiting.
    /// </summary>
    private async Task ClickRetentionSearchAsync(IPage current, CancellationToken ct) {
        await current.Locator("//button[normalize-space()='Buscar CFDI']").ClickAsync(new(){Force=true}).WaitAsync(ct); await WaitPostbackAsync(current,ct);
        await Task.Delay(1500, ct);
        // Waits up to 20 s for a row with at least ten cells or a no-results phrase. A timeout is
        // ignored, and ExtractRetentionsAsync judges whatever the page shows.
        try { await current.WaitForFunctionAsync("""
            () => {
                const rows = Array.from(document.querySelectorAll('#divRetenciones tbody > tr'));
                if (rows.some(row => row.querySelectorAll('td').length >= 10)) return true;
                const text = (document.body?.innerText || '').toLowerCase();
                return /no (se encontraron|existen|hay) (registros|datos|comprobantes|retenciones)|sin resultados/.test(text);
            }
        """, null, new() { Timeout = 20000, PollingInterval = 250 }).WaitAsync(ct); } catch (PlaywrightException) { }
        // Checks portal errors before session loss, as ClickSearchAsync does.
        await ValidatePortalResponseAsync(current, null, ct);
        await EnsureSessionActiveAsync(current, ct);
    }
    /// <summary>
    /// Uses its own 30-second limit instead of the caller's token, because it runs in a finally
    /// block even after the caller cancelled.
    /// </summary>
    private async Task ReturnToInvoicePortalAsync(string direction) {
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await NavigateAndValidateAsync(Page(), InvoiceUrl(direction), timeout.Token);
    }
    /// <summary>
    /// Missing inputs are skipped. A null value fills an empty string, which clears the field.
    /// </summary>
    private static async Task FillIfPresent(IPage page, string selector, string value, CancellationToken ct) { if (await page.Locator(selector).CountAsync().WaitAsync(ct)>0) await page.Locator(selector).FillAsync(value ?? "").WaitAsync(ct); }
    /// <summary>
    /// Takes the first quoted argument of AccionCfdi( in the onclick text and HTML-decodes it. For
    /// example, 'a.aspx?x=1&amp;amp;y=2' becomes a.aspx?x=1&amp;y=2. When there is no match, it
    /// returns "".
    /// </summary>
    private static string DownloadUrl(string onclick) { var m = Regex.Match(onclick ?? "","AccionCfdi\\(['\\\"](?<url>[^'\\\"]+)['\\\"]"); return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups["url"].Value) : ""; }
    private static string QueryLabel(SatPortalQueryRange range) => SatDownloadProgressFormatter.Period(range);
    /// <summary>
    /// Whole months show the month name and year in the current culture. Other ranges show From's
    /// full date and time and only To's time.
    /// </summary>
    private static string RangeLabel(SatPortalQueryRange range) => range.WholeMonth
        ? range.From.ToString("MMMM yyyy")
        : $"{range.From:dd/MM/yyyy HH:mm:ss}–{range.To:HH:mm:ss}";
    /// <summary>
    /// Returns a fixed notice when the page says it shows only the first 500 records, and ""
    /// otherwise. Search loops use it as the capped-range message.
    /// </summary>
    private static async Task<string> LimitNoticeAsync(IPage current, CancellationToken ct) {
        var body = current.Locator("body");
        if (await body.CountAsync().WaitAsync(ct)==0) return "";
        var text = await body.InnerTextAsync().WaitAsync(ct);
        return text.Contains("primeros 500 registros",StringComparison.OrdinalIgnoreCase) ? "La consulta realizada solo muestra los primeros 500 registros." : "";
    }
    /// <summary>
    /// Indexes out of range, including the -1 anchor, return "" instead of throwing.
    /// </summary>
    private static string At(IReadOnlyList<string> values, int index) => index < 0 || index >= values.Count ? "" : (values[index] ?? "");
    private IPage Page() => page is not null && !page.IsClosed ? page : throw new WorkflowException("La sesión del SAT no está disponible.");
    /// <summary>
    /// Throws the expired-session type so callers treat a never-signed-in or lapsed session alike
    /// and prompt for login again.
    /// </summary>
    private void RequireAuthenticatedSession() {
        if (!authenticated) throw new SatSessionExpiredException("La sesión del SAT expiró.");
    }
    /// <summary>
    /// Keeps letters and digits only. "AB-12 3" becomes "AB123", and null or an all-symbol value
    /// becomes "Default".
    /// </summary>
    private static string Safe(string value) { var clean=new string((value??"").Where(char.IsLetterOrDigit).ToArray()); return clean.Length==0 ? "Default" : clean; }
    /// <summary>
    /// Rejects empty payloads and those over 5 MiB, prohibits DTDs, and uses no resolver. It
    /// succeeds at the first element, so only the prolog and the root start tag are checked.
    /// </summary>
    private static void ValidateXml(byte[] bytes, string uuid) { if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) throw new WorkflowException("El XML " + uuid + " está vacío o excede 5 MB."); using var stream = new MemoryStream(bytes); var settings=new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=5*1024*1024}; using var reader=XmlReader.Create(stream,settings); try{ while(reader.Read()){ if(reader.NodeType==XmlNodeType.Element) return; } }catch(XmlException ex){throw new WorkflowException("El SAT devolvió contenido no XML para " + uuid + ": " + ex.Message);} throw new WorkflowException("El SAT devolvió un XML vacío para " + uuid + ".");}
    /// <summary>
    /// Stops any earlier keep-alive, which also clears the flag, before judging the new message, so
    /// a failed login leaves the instance unauthenticated.
    /// </summary>
    private async Task UpdateAuthenticatedSessionAsync(string message, string rfc) {
        await StopKeepAliveAsync();
        authenticated=message.Contains(rfc,StringComparison.OrdinalIgnoreCase)
            && message.Contains("Autenticado",StringComparison.OrdinalIgnoreCase);
        if(!authenticated) return;
        authenticatedRfc=rfc;
        // authenticated is already true here, which EnsureSessionActiveAsync needs below to run
        // its login-form check on the new page.
        keepAlivePage=await (context ?? throw new WorkflowException("La sesión SAT no creó un contexto de navegación.")).NewPageAsync();
        keepAlivePage.SetDefaultTimeout(30_000);
        keepAlivePage.SetDefaultNavigationTimeout(60_000);
        var response=await keepAlivePage.GotoAsync(InvoiceBase + "/",
            new(){WaitUntil=WaitUntilState.DOMContentLoaded});
        // Validation uses no cancellation token, so a slow portal cannot be interrupted at this
        // step.
        await ValidatePortalResponseAsync(keepAlivePage, response, CancellationToken.None);
        await EnsureSessionActiveAsync(keepAlivePage, CancellationToken.None);
        var cancellation=new CancellationTokenSource();
        keepAliveCancellation=cancellation;
        // The loop runs on the thread pool with its own token, so it is independent of the
        // caller's cancellation.
        keepAliveTask=Task.Run(()=>KeepAliveAsync(cancellation.Token),CancellationToken.None);
    }
    /// <summary>
    /// Every two minutes it refreshes the keep-alive page if the gate is free, and otherwise skips
    /// that round. It stops once the page is gone or the session is no longer authenticated.
    /// </summary>
    private async Task KeepAliveAsync(CancellationToken ct) {
        while(!ct.IsCancellationRequested) {
            try {
                await Task.Delay(TimeSpan.FromMinutes(2),ct);
                // A zero timeout never waits, so a long user search is never blocked by the
                // heartbeat.
                if(!await gate.WaitAsync(0,ct)) continue;
                try {
                    var current=keepAlivePage;
                    // StopKeepAliveAsync nulls keepAlivePage, so a loop that wakes after a reset
                    // exits here.
                    if(current is null || current.IsClosed || !authenticated) break;
                    await RefreshKeepAliveSessionAsync(current,ct);
                } finally {
                    gate.Release();
                }
            } catch(OperationCanceledException) when(ct.IsCancellationRequested) {
                // Other errors are swallowed and the loop keeps going. When
                // EnsureSessionActiveAsync detects expiry it cancels this token, so that exception
                // escapes the filter and ends the task.
                break;
            } catch(Exception) when(!ct.IsCancellationRequested) {
            }
        }
    }
    /// <summary>
    /// Simulates pointer movement and a one-pixel scroll, then reloads and runs the same error and
    /// session checks as navigation.
    /// </summary>
    private async Task RefreshKeepAliveSessionAsync(IPage current,CancellationToken ct) {
        await current.Mouse.MoveAsync(100,100).WaitAsync(ct);
        await current.EvaluateAsync("""
            () => {
                window.dispatchEvent(new MouseEvent('mousemove', { bubbles: true, clientX: 100, clientY: 100 }));
                if (typeof window.scrollBy === 'function') { window.scrollBy(0, 1); window.scrollBy(0, -1); }
            }
        """).WaitAsync(ct);
        var response=await current.ReloadAsync(new() { WaitUntil=WaitUntilState.DOMContentLoaded,Timeout=60_000 })
            .WaitAsync(ct);
        await ValidatePortalResponseAsync(current, response, ct);
        await EnsureSessionActiveAsync(current, ct);
    }
    private async Task NavigateAndValidateAsync(IPage current, string url, CancellationToken ct) {
        // Only the main page is brought to front, and the keep-alive page navigates in the
        // background.
        if (ReferenceEquals(current, page)) await current.BringToFrontAsync().WaitAsync(ct);
        var response=await current.GotoAsync(url,new() { WaitUntil=WaitUntilState.DOMContentLoaded })
            .WaitAsync(ct);
        await ValidatePortalResponseAsync(current, response, ct);
        await EnsureSessionActiveAsync(current, ct);
    }
    /// <summary>
    /// Does nothing before login. Afterwards, a visible login form without the authenticated label
    /// means the portal dropped the session, so the flag is cleared, the keep-alive is cancelled
    /// and SatSessionExpiredException is thrown.
    /// </summary>
    private async Task EnsureSessionActiveAsync(IPage current, CancellationToken ct) {
        if(!authenticated) return;
        var login=current.Locator("#rfc");
        var authenticatedLabel=current.Locator("#ctl00_LblRfcAutenticado");
        var loginForm=await login.CountAsync().WaitAsync(ct)>0
            && await login.IsVisibleAsync().WaitAsync(ct);
        // The authenticated label is checked only when the login form is visible.
        var authenticatedIndicator=loginForm
            && await authenticatedLabel.CountAsync().WaitAsync(ct)>0
            && await authenticatedLabel.IsVisibleAsync().WaitAsync(ct);
        if(loginForm && !authenticatedIndicator) {
            authenticated=false;
            keepAliveCancellation?.Cancel();
            throw new SatSessionExpiredException("La sesión del SAT expiró.");
        }
    }
    /// <summary>
    /// Scans the page text, cut to 8000 characters, with SatPortalErrorDetector and throws its
    /// result as a retryable action error carrying the portal's reference. It then checks HTTP
    /// status, which is skipped when no response is given, and finally generic server-error
    /// phrases.
    /// </summary>
    private static async Task ValidatePortalResponseAsync(IPage current, IResponse? response, CancellationToken ct) {
        var body = current.Locator("body");
        var text = "";
        if (await body.CountAsync().WaitAsync(ct) > 0) {
            text = (await body.InnerTextAsync().WaitAsync(ct)).Trim();
            if (text.Length > 8000) text = text[..8000];
            var actionError = SatPortalErrorDetector.Detect(text);
            if (actionError is not null) throw new SatPortalActionException(actionError.Message, actionError.Reference);
        }
        // A status of 500 or higher is reported as a server error, and 400 to 499 as a rejected
        // page load.
        if (response?.Status >= 500)
            throw new WorkflowException(
                $"El portal del SAT respondió con un error de servidor (HTTP {response.Status}). Intenta nuevamente más tarde.");
        if (response?.Status >= 400)
            throw new WorkflowException(
                $"El portal del SAT rechazó la carga de la página (HTTP {response.Status}). Intenta nuevamente.");
        var serverError = Regex.IsMatch(text,
            @"\b(server error|internal server error|service unavailable|bad gateway|gateway timeout|runtime error|error de servidor|servicio (?:no|temporalmente no) (?:está )?disponible|http error 5\d\d)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (serverError)
            throw new WorkflowException(
                "El portal del SAT mostró una página de error de servidor. La consulta no pudo iniciarse; intenta nuevamente más tarde.");
    }
    /// <summary>
    /// Runs the query up to three times, pausing 1 s after the first failure and 2 s after the
    /// second. The third failure throws without waiting. Cancellation, session expiry and
    /// non-recoverable exceptions pass through at once.
    /// </summary>
    private static async Task<T> ExecuteQueryWithActionErrorRetryAsync<T>(
        Func<Task<T>> query,
        CancellationToken ct)
    {
        Exception? lastError = null;
        for (var attempt=0; attempt<MaximumActionAttempts; attempt++) {
            ct.ThrowIfCancellationRequested();
            try {
                return await query();
            } catch (OperationCanceledException) {
                throw;
            } catch (SatSessionExpiredException) {
                throw;
            } catch (Exception exception) when (IsRecoverablePortalQueryFailure(exception)) {
                // Only the last failure is kept for the final message.
                lastError = exception;
                if (attempt+1<MaximumActionAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt+1), ct);
                else
                    break;
            }
        }
        // The SAT reference is added only when the last failure was a portal action error that
        // carries one.
        var detail = lastError as SatPortalActionException;
        var reference = string.IsNullOrWhiteSpace(detail?.Reference)
            ? ""
            : " Referencia SAT: "+detail.Reference+".";
        var message = string.IsNullOrWhiteSpace(lastError?.Message)
            ? ""
            : " Detalle: "+Brief(lastError.Message);
        throw new WorkflowException(
            $"El SAT no pudo procesar la consulta después de {MaximumActionAttempts:N0} intentos.{reference}{message}");
    }
    /// <summary>
    /// WorkflowException is included, so the method's own validation failures, such as a day that
    /// was not kept, are retried too.
    /// </summary>
    private static bool IsRecoverablePortalQueryFailure(Exception exception) =>
        exception is SatPortalActionException
                  or WorkflowException
                  or PlaywrightException
                  or TimeoutException
                  or HttpRequestException;
    private static async Task<string> VisibleAuthenticationErrorAsync(
        IPage current,
        CancellationToken ct) {
        // Selectors are tried in order, and the first visible one with non-blank text wins. An
        // empty string means no error is showing.
        foreach (var selector in new[]{"#msgError",".validation-summary-errors","#error","[role='alert']",".alert-danger",".text-danger",".field-validation-error",".toast-error"}) {
            var error=current.Locator(selector).First;
            if(await error.CountAsync().WaitAsync(ct)>0 && await error.IsVisibleAsync().WaitAsync(ct)) {
                var text=(await error.InnerTextAsync().WaitAsync(ct)).Trim();
                if(!string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return "";
    }
    /// <summary>
    /// Carries the reference code found on the portal's error page so the final retry message can
    /// quote it.
    /// </summary>
    private sealed class SatPortalActionException(string message, string reference)
        : Exception(message) {
        public string Reference { get; } = reference;
    }
    /// <summary>
    /// Clears the flag and all keep-alive fields before awaiting, so the loop sees a null page if
    /// it wakes. The task's exceptions are swallowed, and the page is closed last.
    /// </summary>
    private async Task StopKeepAliveAsync() {
        authenticated = false; authenticatedRfc = "";
        var cancellation=keepAliveCancellation;
        var task=keepAliveTask;
        var heartbeat=keepAlivePage;
        keepAliveCancellation = null; keepAliveTask = null; keepAlivePage = null;
        if(cancellation is not null) {
            cancellation.Cancel();
            if(task is not null) { try { await task; } catch(OperationCanceledException) { } catch { } }
            cancellation.Dispose();
        }
        if(heartbeat is not null && !heartbeat.IsClosed) { try { await heartbeat.CloseAsync(); } catch { } }
    }
    /// <summary>
    /// Order matters: the keep-alive stops before its page's context closes. Then the context, the
    /// browser and Playwright are released, and every handle is cleared even when closing fails.
    /// </summary>
    private async Task ResetCoreAsync() {
        await StopKeepAliveAsync();
        if (context is not null) { try { await context.CloseAsync(); } catch { } }
        if (browser is not null) { try { await browser.CloseAsync(); } catch { } }
        playwright?.Dispose(); context = null; browser = null; playwright = null; page = keepAlivePage = null;
        // Deletes the profile only when it resolves strictly inside the fixed root. Comparing with
        // a trailing separator stops a sibling folder that merely shares the prefix from matching.
        if (profile is not null) { var root = Path.GetFullPath(@"C:\ObleNo\Temp\UserEdgeSAT"); var selected = Path.GetFullPath(profile); if (selected.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(selected,true); } catch { } } }
        // The retention folder is only forgotten here, and files saved in it stay on disk.
        profile = staging = retentionStaging = null;
    }
    /// <summary>
    /// Case-insensitive prefix check with a separator. With root C:\a, C:\a\x matches and C:\ab\x
    /// does not.
    /// </summary>
    private static bool IsUnderRoot(string path, string root)
    {
        if (path.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
        var normalizedRoot = root.TrimEnd(Path.DirectorySeparatorChar);
        return path.StartsWith(normalizedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Keeps the text before "Browser logs:", turns line breaks into spaces, and cuts it to 280
    /// characters plus an ellipsis. Blank input gives "sin detalle".
    /// </summary>
    private static string Brief(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "sin detalle";
        var first = message.Split("Browser logs:")[0]
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        return first.Length > 280 ? first[..280] + "…" : first;
    }
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
    /// <summary>
    /// Waits for any running operation without a timeout, resets the session, and disposes the
    /// gate, after which no method of this instance can take it again.
    /// </summary>
    public async ValueTask DisposeAsync() { await gate.WaitAsync(); try { await ResetCoreAsync(); } finally { gate.Release(); gate.Dispose(); } }

    /// <summary>
    /// Receives the start, values and onclick fields returned by the invoice-table script.
    /// </summary>
    private sealed class RawInvoice
    {
        public int Start
        {
            get;
            set;
        }
        public string[] Values
        {
            get;
            set;
        } = [];
        public string Onclick
        {
            get;
            set;
        } = "";
    }
    /// <summary>
    /// Receives the index and values fields returned by the retention-table script.
    /// </summary>
    private sealed class RawRetention
    {
        public int Index
        {
            get;
            set;
        }
        public string[] Values
        {
            get;
            set;
        } = [];
    }
    /// <summary>
    /// Result of one portal query: the documents, whether the row count reached the cap, and the
    /// portal's limit notice or "".
    /// </summary>
    private sealed record PortalSlice(IReadOnlyList<SatPortalDocument> Documents, bool Limited, string Message);
}
