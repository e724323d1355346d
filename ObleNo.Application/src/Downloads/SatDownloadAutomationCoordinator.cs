/*
 * Downloads invoices from the SAT portal for the session's selected taxpayer in three ways: manual
 * runs, recovery of pending XML reported by the status API, and a background scheduler that runs
 * the saved configuration on an interval. Every operation passes through ExecuteExclusiveAsync,
 * which admits one at a time, links caller cancellation with the coordinator lifetime, and marks
 * the shared snapshot as running. The configuration and snapshot are shared by the scheduler task,
 * session events and UI callers, so they are read and written under the sync lock, and state
 * updates are announced through Changed. StartAsync loads the context and launches the scheduler;
 * DisposeAsync stops it.
 */
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Notifications;
using System.Linq;
using ObleNo.Contracts;

namespace ObleNo.Application.Downloads;

public sealed class SatDownloadAutomationCoordinator : IAsyncDisposable
{
    private readonly SatDownloadService service;
    private readonly ISatDownloadAutomationStore store;
    private readonly DesktopSession session;
    private readonly ICfdiStatusApiClient cfdiStatusApi;
    private readonly OperationalAlertPublisher alerts;
    /// <summary>
    /// Single-slot gate taken with a zero timeout, so a second operation fails at once instead of
    /// queuing behind the first.
    /// </summary>
    private readonly SemaphoreSlim execution = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync; it ends the scheduler loop and, through the linked token,
    /// any running operation.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guards configuration, snapshot and activeExecution, which the scheduler task, session events
    /// and callers touch concurrently.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Linked source of the operation in progress, or null when idle; CancelActive cancels through
    /// it.
    /// </summary>
    private CancellationTokenSource? activeExecution;
    private Task? scheduler;
    /// <summary>
    /// Kept private and handed out only as clones, so callers cannot mutate the instance the
    /// scheduler reads.
    /// </summary>
    private oUsuarioContribuyenteDescargaSAT? configuration;
    /// <summary>
    /// Id of the taxpayer whose configuration is loaded; 0 means none, and a matching id makes
    /// ReloadContextAsync skip the store.
    /// </summary>
    private int loadedTaxpayerId;
    /// <summary>
    /// Starting state: not running, no next run, no progress and an empty history.
    /// </summary>
    private SatAutomationSnapshot snapshot = new("Sin configurar", "Configura la automatización para este contribuyente.", false, null, null, []);

    public SatDownloadAutomationCoordinator(SatDownloadService service, ISatDownloadAutomationStore store, DesktopSession session, ICfdiStatusApiClient cfdiStatusApi, OperationalAlertPublisher alerts)
    {
        this.service = service;
        this.store = store;
        this.session = session;
        this.cfdiStatusApi = cfdiStatusApi;
        this.alerts = alerts;
        // Switching taxpayer or signing out reloads the configuration; DisposeAsync removes this
        // handler.
        session.Changed += SessionChanged;
    }

    public event Action? Changed;
    /// <summary>
    /// Returns a copy made under the lock, so edits by the caller have no effect until passed to
    /// SaveAsync.
    /// </summary>
    public oUsuarioContribuyenteDescargaSAT? Configuration { get { lock (sync) return configuration is null ? null : Clone(configuration); } }
    public SatAutomationSnapshot Snapshot { get { lock (sync) return snapshot; } }
    /// <summary>
    /// True only while ExecuteExclusiveAsync holds the gate; the scheduler uses it to skip a tick.
    /// </summary>
    public bool IsRunning => Snapshot.IsRunning;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The context is loaded before the loop starts, so the first tick already sees the stored
        // configuration.
        await ReloadContextAsync(ct);
        // The ??= under the lock keeps repeated StartAsync calls from launching a second loop;
        // Task.Run gets CancellationToken.None because the loop reacts to the lifetime token
        // itself.
        lock (sync) scheduler ??= Task.Run(() => SchedulerLoopAsync(lifetime.Token), CancellationToken.None);
    }

    /// <summary>
    /// Validates, then stamps taxpayer id, device and upper-cased RFC onto a clone, leaving the
    /// caller's object unchanged. The store is written before memory, so a failed save leaves the
    /// in-memory configuration as it was.
    /// </summary>
    public async Task SaveAsync(oUsuarioContribuyenteDescargaSAT value, CancellationToken ct)
    {
        var taxpayer = RequireTaxpayer();
        Validate(value);
        var saved = Clone(value);
        saved.UsuarioContribuyenteID = taxpayer.Id;
        saved.MAC = session.DeviceId;
        saved.RFCContribuyente = taxpayer.Rfc.Trim().ToUpperInvariant();
        // Counts from the save time, e.g. an interval of 30 saved at 10:00 gives 10:30; an
        // inactive configuration gets no next run.
        saved.ProximaEjecucion = saved.Activo ? NextRun(saved, DateTime.Now) : null;
        await store.SaveAsync(saved, ct);
        lock (sync)
        {
            configuration = saved;
            snapshot = snapshot with { Status = saved.Activo ? "Esperando" : "Pausado", Message = saved.Activo ? "Automatización configurada." : "Automatización desactivada.", NextRun = saved.ProximaEjecucion };
        }
        Notify();
    }

    public async Task<SatDownloadExecution> ExecuteManualAsync(SatDownloadFilter filter, IProgress<SatDownloadProgress>? progress, CancellationToken ct)
    {
        // Shares the exclusive gate with scheduled runs and recovery, so it throws
        // WorkflowException while either is in progress.
        var result = await ExecuteExclusiveAsync(token => service.ExecuteAsync(filter, progress, token), "Ejecución manual", progress, ct);
        // A warning alert is sent only when XML were left unprocessed or search intervals were
        // limited; its key is built from the taxpayer RFC.
        if (result.Issues.Count > 0 || result.SearchWarnings.Count > 0)
        {
            var taxpayer = RequireTaxpayer();
            await alerts.TryPublishAsync(
                "SAT_DESCARGA_INCIDENCIA",
                "WARNING",
                "Descarga SAT",
                "Incidencias en descarga SAT",
                $"La consulta concluyó con {result.Issues.Count:N0} XML no procesados y {result.SearchWarnings.Count:N0} intervalos limitados.",
                "/descargas/sat",
                "sat-descarga-incidencia:" + taxpayer.Rfc,
                new { Issues = result.Issues.Count, Warnings = result.SearchWarnings.Count, result.Uploaded },
                ct);
        }
        return result;
    }

    /// <summary>
    /// Asks the status API for pending UUIDs, downloads them per direction in chunks, then checks
    /// again; if some remain and anything was uploaded, it reprocesses those directions once and
    /// checks a final time.
    /// </summary>
    public Task<PendingXmlRecoveryResult> RecoverPendingXmlAsync(IProgress<SatDownloadProgress>? progress, CancellationToken ct)
        => ExecuteExclusiveAsync(async token =>
        {
            var taxpayer = RequireTaxpayer();
            if (!service.IsPortalAuthenticatedForSelectedTaxpayer)
                throw new WorkflowException("Inicia sesión en el SAT para recuperar los XML pendientes.");
            progress?.Report(new SatDownloadProgress("pending", "Consultando UUID pendientes de lectura…", 0, 0, ""));
            var pending = await cfdiStatusApi.QueryPendientesAsync(new(session.DeviceId, taxpayer.Rfc, 0, "Vigentes", "Todos", 0), token);
            // A non-OK answer aborts the whole recovery, using the API message or a fallback text
            // when it is blank.
            if (pending.Exito != APISTATUS.OK) throw new WorkflowException(string.IsNullOrWhiteSpace(pending.Mensaje) ? "No fue posible consultar los XML pendientes desde el visor de estatus." : pending.Mensaje);
            // Drops blank UUIDs and collapses duplicates case-insensitively after trimming,
            // keeping the first row, so "abc" and " ABC " become one request.
            var rows = (pending.Dato ?? []).Where(x => !string.IsNullOrWhiteSpace(x.UUID)).GroupBy(x => x.UUID.Trim(), StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToArray();
            if (rows.Length == 0) return new PendingXmlRecoveryResult(0, 0, 0, 0, [], "No existen XML vigentes pendientes de descarga o lectura.");

            int found = 0, uploaded = 0;
            var issues = new List<SatDownloadIssue>();
            var uploadedDirections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Directions are resolved when the loop starts, outside the try, so one row with an
            // unrecognised type aborts the recovery before any chunk is requested.
            foreach (var directionGroup in rows.GroupBy(ResolvePendingDirection))
                foreach (var uuidChunk in directionGroup.Chunk(250))
                {
                    var requested = uuidChunk.Select(x => x.UUID.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    // The range covers whole months: periods 2023-11 and 2024-02 give 2023-11-01
                    // 00:00:00 through 2024-02-29 23:59:59, with SafeDate clamping odd years and
                    // months.
                    var from = uuidChunk.Min(x => SafeDate(x.Ejercicio, x.Periodo));
                    var to = uuidChunk.Max(x => SafeDate(x.Ejercicio, x.Periodo).AddMonths(1).AddSeconds(-1));
                    try
                    {
                        var result = await service.ExecutePendingRecoveryAsync(new("Facturas", directionGroup.Key, from, to, "", "", "Todos", "Vigente", "Todos", requested), progress, token);
                        found += result.Found.Count; uploaded += result.Uploaded;
                        if (result.Uploaded > 0) uploadedDirections.Add(directionGroup.Key);
                        issues.AddRange(result.Issues);
                        // Requested UUIDs the portal did not return become issues; the comparison
                        // ignores case.
                        var missing = requested.Except(result.Found.Select(x => x.folioFiscal), StringComparer.OrdinalIgnoreCase);
                        issues.AddRange(missing.Select(uuid => new SatDownloadIssue(uuid, "Pendiente", "El SAT no encontró el UUID en el portal de " + directionGroup.Key + ".")));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (SatSessionExpiredException) { throw; }
                    catch (Exception exception)
                    {
                        var reason = OperationFailure(exception, "No fue posible recuperar este bloque de XML " + directionGroup.Key);
                        issues.AddRange(requested.Select(uuid => new SatDownloadIssue(uuid, "Pendiente", reason)));
                        progress?.Report(new SatDownloadProgress("skip", reason + ". Se continuará con el siguiente bloque.", 0, 0, ""));
                    }
                }
            progress?.Report(new SatDownloadProgress("pending", "Verificando pendientes después de la recuperación…", 0, 0, ""));
            var verification = await cfdiStatusApi.QueryPendientesAsync(new(session.DeviceId, taxpayer.Rfc, 0, "Vigentes", "Todos", 0), token);
            // A non-OK verification counts as no rows, which makes remaining zero.
            var current = verification.Exito == APISTATUS.OK ? verification.Dato ?? [] : [];
            var remaining = current.Select(x => x.UUID).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // The second read pass runs only if something is still pending and at least one
            // direction uploaded XML, after a two-second pause.
            if (remaining > 0 && uploadedDirections.Count > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), token);
                foreach (var direction in uploadedDirections)
                {
                    try
                    {
                        await service.ReprocessUploadedAsync(direction, progress, token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (SatSessionExpiredException) { throw; }
                    catch (Exception exception)
                    {
                        // A failed reprocess is recorded against the direction name rather than a
                        // UUID.
                        issues.Add(new SatDownloadIssue(direction, "Pendiente de lectura", OperationFailure(exception, "No fue posible reprocesar los XML " + direction)));
                    }
                }
                progress?.Report(new SatDownloadProgress("pending", "Verificando pendientes después del segundo intento de lectura…", 0, 0, ""));
                verification = await cfdiStatusApi.QueryPendientesAsync(new(session.DeviceId, taxpayer.Rfc, 0, "Vigentes", "Todos", 0), token);
                current = verification.Exito == APISTATUS.OK ? verification.Dato ?? [] : [];
                remaining = current.Select(x => x.UUID).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            }
            // Complete needs both zero remaining UUIDs and zero recorded issues; otherwise the
            // alert is a warning.
            var complete = remaining == 0 && issues.Count == 0;
            var message = complete
                ? $"Recuperación concluida. Se procesaron {uploaded:N0} XML."
                : $"Se procesaron {uploaded:N0} XML, permanecen {remaining:N0} UUID pendientes y se registraron {issues.Count:N0} incidencias.";
            await alerts.TryPublishAsync("XML_PENDIENTE", complete ? "SUCCESS" : "WARNING", "Descarga SAT", complete ? "XML pendientes recuperados" : "Persisten XML pendientes", message, "/descargas/sat", "xml-pendiente:" + taxpayer.Rfc, new { Requested = rows.Length, Found = found, Uploaded = uploaded, Pending = remaining }, token);
            // The requested count is the deduplicated row count, not the raw API row count.
            return new PendingXmlRecoveryResult(rows.Length, found, uploaded, remaining, issues, message);
        }, "Recuperación de XML pendientes", progress, ct);

    /// <summary>
    /// Does nothing when idle; otherwise the running operation observes cancellation through its
    /// linked token.
    /// </summary>
    public void CancelActive()
    {
        lock (sync) activeExecution?.Cancel();
    }

    /// <summary>
    /// Unlike the scheduler, errors here reach the caller instead of being turned into snapshot
    /// status and alerts.
    /// </summary>
    public async Task RunNowAsync(CancellationToken ct)
    {
        var config = Configuration ?? throw new WorkflowException("Guarda primero la configuración de automatización.");
        await ExecuteScheduleAsync(config, ct);
    }

    /// <summary>
    /// Checks every 15 seconds and skips the tick when there is no active configuration, a run is
    /// in progress, the portal is not signed in, or the next run lies in the future; a null next
    /// run counts as due.
    /// </summary>
    private async Task SchedulerLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        while (await timer.WaitForNextTickAsync(ct))
            try
            {
                var config = Configuration;
                if (config is null || !config.Activo || IsRunning || !service.IsPortalAuthenticatedForSelectedTaxpayer || (config.ProximaEjecucion is not null && config.ProximaEjecucion > DateTime.Now)) continue;
                await ExecuteScheduleAsync(config, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (OperationCanceledException)
            {
                lock (sync)
                {
                    // Pushes the next run forward from now; without this the stored time stays in
                    // the past and the next tick would start the cancelled run again.
                    if (configuration is not null) configuration.ProximaEjecucion = NextRun(configuration, DateTime.Now);
                    snapshot = snapshot with { Status = "Cancelado", Message = "Automatización cancelada.", IsRunning = false, Progress = null, NextRun = configuration?.ProximaEjecucion };
                }
                Notify();
            }
            catch (Exception exception)
            {
                // Only WorkflowException text is shown in the snapshot; other exceptions get a
                // generic message, while the alert payload carries the raw message.
                var message = exception is WorkflowException ? exception.Message : "La automatización SAT no pudo ejecutarse.";
                SetIdle("Error", message);
                await alerts.TryPublishAsync("SAT_AUTOMATIZACION_ERROR", "CRITICAL", "Descarga SAT", "Error en automatización SAT", message, "/descargas/sat", "sat-automatizacion-error", new { exception.Message }, ct);
            }
    }

    private async Task ExecuteScheduleAsync(oUsuarioContribuyenteDescargaSAT config, CancellationToken ct)
    {
        if (!service.IsPortalAuthenticatedForSelectedTaxpayer)
            throw new WorkflowException("Inicia sesión en el SAT para el contribuyente seleccionado.");
        // Materialising the iterator runs its RequireTaxpayer check here and gives the count used
        // in messages.
        var filters = BuildFilters(config).ToArray();
        if (filters.Length == 0) throw new WorkflowException("La configuración no contiene consultas para ejecutar.");
        // Updated inside the exclusive lambda and read after it returns to build status, history
        // and the alert.
        int totalFound = 0, totalUploaded = 0, completed = 0;
        var failures = new List<string>();
        await ExecuteExclusiveAsync(async token =>
        {
            foreach (var filter in filters)
            {
                var context = SatDownloadProgressFormatter.Context(filter);
                // Each report is tagged with the filter's context so the snapshot message names
                // the query in progress.
                IProgress<SatDownloadProgress> localProgress = new Progress<SatDownloadProgress>(value => SetProgress(value with { Context = context }));
                try
                {
                    var result = await service.ExecuteAsync(filter, localProgress, token);
                    totalFound += result.Found.Count;
                    totalUploaded += result.Uploaded;
                    completed++;
                    if (result.Issues.Count > 0)
                        failures.Add($"{filter.Portal} · {filter.Direction} · {filter.Status}: {result.Issues.Count:N0} XML quedaron con incidencia.");
                }
                catch (OperationCanceledException) { throw; }
                catch (SatSessionExpiredException) { throw; }
                catch (Exception exception)
                {
                    var failure = OperationFailure(exception, $"Falló {filter.Portal} · {filter.Direction} · {filter.Status}");
                    failures.Add(failure);
                    localProgress.Report(new SatDownloadProgress("skip", failure + ". La automatización continuará con la siguiente consulta.", 0, 0, ""));
                }
            }
            return new SatDownloadExecution([], 0, totalUploaded, 0, [], [], "Automatización concluida.");
        }, "Automatización programada", null, ct);
        var finished = DateTime.Now;
        oUsuarioContribuyenteDescargaSAT latest;
        // Re-reads the live configuration so edits saved during the run are kept, but only for the
        // same taxpayer; otherwise the configuration passed in is used.
        lock (sync) latest = configuration is not null && configuration.UsuarioContribuyenteID == config.UsuarioContribuyenteID ? Clone(configuration) : config;
        latest.UltimaEjecucion = finished;
        // Counts from the finish time, e.g. a run ending at 12:07 with a 60-minute interval is
        // next due at 13:07.
        latest.ProximaEjecucion = latest.Activo ? NextRun(latest, finished) : null;
        await store.SaveAsync(latest, ct);
        var status = failures.Count == 0 ? "Concluida" : "Con incidencias";
        var message = failures.Count == 0
            ? $"{completed:N0} consultas procesadas."
            : $"{completed:N0} de {filters.Length:N0} consultas procesadas; {failures.Count:N0} continuaron con incidencia. {failures[0]}";
        // Newest entry first, keeping at most eight.
        var history = new[] { new SatAutomationHistory(DateTime.Now, status, message, totalFound, totalUploaded) }.Concat(Snapshot.History).Take(8).ToArray();
        lock (sync)
        {
            configuration = Clone(latest);
            snapshot = new SatAutomationSnapshot(failures.Count == 0 ? "Esperando" : "Con incidencias", message, false, latest.ProximaEjecucion, null, history);
        }
        Notify();
        await alerts.TryPublishAsync(
            failures.Count == 0 ? "SAT_AUTOMATIZACION" : "SAT_AUTOMATIZACION_ERROR",
            failures.Count == 0 ? "SUCCESS" : "WARNING",
            "Descarga SAT",
            failures.Count == 0 ? "Automatización SAT concluida" : "Automatización SAT con incidencias",
            failures.Count == 0 ? $"Se ejecutaron {filters.Length:N0} consultas y se procesaron {totalUploaded:N0} XML." : message,
            "/descargas/sat", failures.Count == 0 ? "sat-automatizacion-concluida" : "sat-automatizacion-error",
            new { Queries = filters.Length, Completed = completed, Failures = failures.Count, Found = totalFound, totalUploaded },
            ct);
    }

    /// <summary>
    /// Runs one operation at a time, publishing running state before and idle state after; anything
    /// other than cancellation, session expiry or WorkflowException is wrapped into a
    /// WorkflowException with a trimmed message.
    /// </summary>
    private async Task<T> ExecuteExclusiveAsync<T>(Func<CancellationToken, Task<T>> operation, string label, IProgress<SatDownloadProgress>? progress, CancellationToken ct)
    {
        // A cancelled ct makes WaitAsync throw OperationCanceledException before the busy check.
        if (!await execution.WaitAsync(0, ct)) throw new WorkflowException("Ya existe una consulta, validación o descarga SAT en proceso.");
        // The token fires on caller cancellation, on dispose, or through CancelActive.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        try
        {
            lock (sync)
            {
                activeExecution = linked;
                snapshot = snapshot with { Status = "Ejecutando", Message = label, IsRunning = true, Progress = new SatDownloadProgress("start", label, 0, 0, "") };
            }
            Notify();
            try
            {
                return await operation(linked.Token);
            }
            catch (OperationCanceledException) { throw; }
            catch (SatSessionExpiredException) { throw; }
            catch (WorkflowException) { throw; }
            catch (Exception exception)
            {
                throw new WorkflowException(OperationFailure(exception, label + " no pudo completarse"));
            }
            finally
            {
                lock (sync)
                {
                    activeExecution = null;
                    snapshot = snapshot with { IsRunning = false, Progress = null };
                }
                execution.Release();
                Notify();
            }
        }
        finally
        {
            // Disposed only after activeExecution was cleared under the lock, so CancelActive
            // cannot reach a disposed source.
            linked?.Dispose();
        }
    }

    /// <summary>
    /// Crosses portals with directions; vigentes are queried on both portals, cancelled ones only
    /// on Facturas. With everything enabled that is 2 × 2 vigentes plus 2 cancelled, six filters.
    /// </summary>
    private IEnumerable<SatDownloadFilter> BuildFilters(oUsuarioContribuyenteDescargaSAT config)
    {
        // Runs on first enumeration, not when BuildFilters is called, because this is an iterator.
        RequireTaxpayer();
        var directions = new List<string>();
        if (config.ConsultarEmitidos) directions.Add("Emitidos");
        if (config.ConsultarRecibidos) directions.Add("Recibidos");
        var portals = new List<string>();
        if (config.IncluirFacturas) portals.Add("Facturas");
        if (config.IncluirRetenciones) portals.Add("Retenciones e inf. de pagos");
        foreach (var portal in portals)
            foreach (var direction in directions)
            {
                if (config.ConsultarVigentes)
                    yield return new SatDownloadFilter(portal, direction, config.FechaDesdeVigentes.Date, EndOfDay(config.FechaHastaVigentes), "", "", config.Complemento, portal == "Facturas" ? "Vigente" : "Todos", config.TipoComprobante, null);
                if (config.ConsultarCancelados && portal == "Facturas")
                    yield return new SatDownloadFilter(portal, direction, config.FechaDesdeCancelados.Date, EndOfDay(config.FechaHastaCancelados), "", "", config.Complemento, "Cancelado", config.TipoComprobante, null);
            }
    }

    /// <summary>
    /// Without an authenticated session or selected taxpayer, clears the configuration but keeps
    /// the history; otherwise loads the stored configuration once per taxpayer, falling back to an
    /// inactive default.
    /// </summary>
    private async Task ReloadContextAsync(CancellationToken ct)
    {
        var taxpayer = session.SelectedTaxpayer;
        if (!session.IsAuthenticated || taxpayer is null)
        {
            lock (sync)
            {
                loadedTaxpayerId = 0;
                configuration = null;
                snapshot = new SatAutomationSnapshot("Sin contribuyente", "Selecciona un contribuyente.", false, null, null, snapshot.History);
            }
            Notify();
            return;
        }
        // Same taxpayer as already loaded, so the store is not queried again.
        if (loadedTaxpayerId == taxpayer.Id) return;
        var value = await store.LoadAsync(session.DeviceId, taxpayer.Rfc, taxpayer.Id, ct) ?? new oUsuarioContribuyenteDescargaSAT
        {
            UsuarioContribuyenteID = taxpayer.Id,
            MAC = session.DeviceId,
            RFCContribuyente = taxpayer.Rfc.Trim().ToUpperInvariant()
        };
        lock (sync)
        {
            loadedTaxpayerId = taxpayer.Id;
            configuration = value;
            // Shows the stored next run, or one computed from now when none was stored; a taxpayer
            // switch starts an empty history.
            snapshot = new SatAutomationSnapshot(value.Activo ? "Esperando" : "Pausado", value.Activo ? "Configuración cargada." : "Automatización desactivada.", false, value.Activo ? value.ProximaEjecucion ?? NextRun(value, DateTime.Now) : null, null, []);
        }
        Notify();
    }

    /// <summary>
    /// Fire-and-forget from the session event; only cancellation is caught.
    /// </summary>
    private void SessionChanged() => _ = ReloadContextSafeAsync();
    private async Task ReloadContextSafeAsync() { try { await ReloadContextAsync(lifetime.Token); } catch (OperationCanceledException) { } }
    private Taxpayer RequireTaxpayer() { session.RequireAccess(); return session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente."); }

    /// <summary>
    /// 2024-03-05 14:00 becomes 2024-03-05 23:59:59.
    /// </summary>
    private static DateTime EndOfDay(DateTime value) => value.Date.AddDays(1).AddSeconds(-1);
    /// <summary>
    /// Year is clamped to 2000–2100 and month to 1–12, so 1999 and 13 give 2000-12-01.
    /// </summary>
    private static DateTime SafeDate(int year, int month) => new(Math.Clamp(year, 2000, 2100), Math.Clamp(month, 1, 12), 1);

    /// <summary>
    /// Keeps only the text before "Browser logs:", flattens line breaks, trims, and caps at 240
    /// characters plus an ellipsis; a blank message yields the context alone.
    /// </summary>
    private static string OperationFailure(Exception exception, string context)
    {
        var message = exception.Message.Split("Browser logs:", StringSplitOptions.None)[0].Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (message.Length > 240) message = message[..240] + "…";
        return string.IsNullOrWhiteSpace(message) ? context : context + ": " + message;
    }

    /// <summary>
    /// Accepts the plural, singular or one-letter form of each direction, ignoring case and
    /// surrounding spaces; a null or unrecognised type throws.
    /// </summary>
    public static string ResolvePendingDirection(CalnoTia.VisorCFDI.oVisorCfdiCancelados row)
    {
        var type = row.Tipo?.Trim() ?? "";
        if (type.Equals("Emitidos", StringComparison.OrdinalIgnoreCase) || type.Equals("Emitido", StringComparison.OrdinalIgnoreCase) || type.Equals("E", StringComparison.OrdinalIgnoreCase))
            return "Emitidos";
        if (type.Equals("Recibidos", StringComparison.OrdinalIgnoreCase) || type.Equals("Recibido", StringComparison.OrdinalIgnoreCase) || type.Equals("R", StringComparison.OrdinalIgnoreCase))
            return "Recibidos";
        throw new WorkflowException($"El UUID {row.UUID} tiene un tipo de consulta no reconocido: '{type}'.");
    }

    /// <summary>
    /// The interval is clamped to 5–1440 minutes, so a stored value of 2 schedules five minutes
    /// ahead.
    /// </summary>
    private static DateTime NextRun(oUsuarioContribuyenteDescargaSAT value, DateTime basis) => basis.AddMinutes(Math.Clamp(value.IntervaloMinutos, 5, 1440));

    /// <summary>
    /// The last rule rejects cancelled-only queries when the Facturas portal is off, since
    /// BuildFilters would then produce no filters.
    /// </summary>
    private static void Validate(oUsuarioContribuyenteDescargaSAT value)
    {
        if (value.IntervaloMinutos is < 5 or > 1440) throw new WorkflowException("El intervalo debe estar entre 5 y 1,440 minutos.");
        if (!value.ConsultarEmitidos && !value.ConsultarRecibidos) throw new WorkflowException("Selecciona Emitidos, Recibidos o ambos.");
        if (!value.ConsultarVigentes && !value.ConsultarCancelados) throw new WorkflowException("Selecciona CFDI vigentes, cancelados o ambos.");
        if (value.ConsultarVigentes && value.FechaDesdeVigentes.Date > value.FechaHastaVigentes.Date) throw new WorkflowException("La fecha Desde de vigentes no puede ser posterior a la fecha Hasta.");
        if (value.ConsultarCancelados && value.FechaDesdeCancelados.Date > value.FechaHastaCancelados.Date) throw new WorkflowException("La fecha Desde de cancelados no puede ser posterior a la fecha Hasta.");
        if (!value.IncluirFacturas && !value.IncluirRetenciones) throw new WorkflowException("Selecciona al menos un portal SAT.");
        if (!value.IncluirFacturas && value.ConsultarCancelados && !value.ConsultarVigentes) throw new WorkflowException("Los CFDI cancelados solo pueden consultarse en el portal de Facturas.");
    }

    private void SetProgress(SatDownloadProgress value)
    {
        // A filter context, when present, replaces the progress text as the visible message.
        lock (sync) snapshot = snapshot with { Progress = value, Message = string.IsNullOrWhiteSpace(value.Context) ? value.Message : value.Context };
        Notify();
    }
    private void SetIdle(string status, string message)
    {
        lock (sync) snapshot = snapshot with { Status = status, Message = message, IsRunning = false, Progress = null };
        Notify();
    }
    /// <summary>
    /// Handlers run synchronously on whichever thread changed the state.
    /// </summary>
    private void Notify() => Changed?.Invoke();
    /// <summary>
    /// Field-by-field copy so the shared instance and copies handed out or saved never alias each
    /// other.
    /// </summary>
    private static oUsuarioContribuyenteDescargaSAT Clone(oUsuarioContribuyenteDescargaSAT value) => new()
    {
        ID = value.ID, UsuarioContribuyenteID = value.UsuarioContribuyenteID, MAC = value.MAC, RFCContribuyente = value.RFCContribuyente,
        Activo = value.Activo, IntervaloMinutos = value.IntervaloMinutos, ConsultarEmitidos = value.ConsultarEmitidos, ConsultarRecibidos = value.ConsultarRecibidos,
        ConsultarVigentes = value.ConsultarVigentes, FechaDesdeVigentes = value.FechaDesdeVigentes, FechaHastaVigentes = value.FechaHastaVigentes,
        ConsultarCancelados = value.ConsultarCancelados, FechaDesdeCancelados = value.FechaDesdeCancelados, FechaHastaCancelados = value.FechaHastaCancelados,
        IncluirFacturas = value.IncluirFacturas, IncluirRetenciones = value.IncluirRetenciones, TipoComprobante = value.TipoComprobante, Complemento = value.Complemento,
        UltimaEjecucion = value.UltimaEjecucion, ProximaEjecucion = value.ProximaEjecucion
    };

    /// <summary>
    /// Cancels the lifetime first so the loop and any operation stop, waits for the loop to finish,
    /// and only then disposes the token source and gate it uses.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        session.Changed -= SessionChanged;
        lifetime.Cancel();
        CancelActive();
        if (scheduler is not null) { try { await scheduler; } catch (OperationCanceledException) { } }
        lifetime.Dispose();
        execution.Dispose();
    }
}
