/*
 * Runs the page that downloads CFDI from the SAT portal. On start it subscribes to the automation
 * coordinator, then takes one of three paths: reuse a session already authenticated, try a
 * certificate login that falls back to CAPTCHA, or open a plain CAPTCHA session. Most actions run
 * through RunAsync and get their token from NewToken, which cancels whatever request this page
 * still has running. Search results, pending-recovery totals and live progress are kept in fields.
 * BuildRenderTree reads those fields to show either the login panel or the connected view.
 * Progress reports and coordinator changes are marshalled to the renderer through InvokeAsync, and
 * DisposeAsync unsubscribes and cancels the open request.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/descargas/sat")]
public class SatDownload : WorkflowComponent, IAsyncDisposable
{
    /// <summary>
    /// Used only by HandleKey, to leave the page when Escape is pressed.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Shared by manual searches, pending recovery and the configured automation. Its Changed event
    /// is subscribed in OnInitializedAsync and removed in DisposeAsync.
    /// </summary>
    [Inject] private SatDownloadAutomationCoordinator Automation { get; set; } = default!;
    [Inject] private SatDownloadService Service { get; set; } = default!;

    /// <summary>
    /// Raw PNG bytes of the current CAPTCHA, with an empty array meaning no image. It is never
    /// null, because each assignment either coalesces a null result to [] or checks for null first.
    /// </summary>
    private byte[] captcha = [];
    /// <summary>
    /// Chooses what BuildRenderTree shows: the SatPortalAccess login panel while false, the
    /// connected view with filters and results while true.
    /// </summary>
    private bool authenticated;
    /// <summary>
    /// True only while a certificate login is running. It is reset in finally blocks so that a
    /// thrown error cannot leave the access panel stuck in its attempting state.
    /// </summary>
    private bool certificateAttempting;
    /// <summary>
    /// Turns the CAPTCHA bytes into a data URI that the access panel can use as an image source, or
    /// an empty string when there are no bytes.
    /// </summary>
    private string CaptchaSource => captcha.Length == 0 ? "" : $"data:image/png;base64,{Convert.ToBase64String(captcha)}";
    private SatDownloadProgress? progress;
    private SatDownloadExecution? execution;
    private PendingXmlRecoveryResult? pendingRecovery;
    /// <summary>
    /// The single token source for this page's current action. NewToken replaces it, and
    /// DisposeAsync cancels it.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// Guards Total &lt;= 0 so there is no division by zero, and clamps so that a Current above
    /// Total still shows 100. Example: Current 37 and Total 150 gives 37 * 100.0 / 150 = 24.67,
    /// which the cast truncates to 24.
    /// </summary>
    private int ProgressPercent => progress is null || progress.Total <= 0 ? 0 : (int)Math.Clamp(progress.Current * 100.0 / progress.Total, 0, 100);
    /// <summary>
    /// Column keys handed to FiscalDetailGrid as IncludedColumns. A single static list is shared by
    /// every instance of the page.
    /// </summary>
    private static IReadOnlyList<string> ResultColumns { get; } =
    [
        "folioFiscal", "rfcEmisor", "nombreEmisor", "rfcReceptor", "nombreReceptor", "fechaEmision",
        "fechaCertificacion", "pac", "total", "efecto", "estadoComprobante", "estatusCancelacion",
        "estatusProcesoCan", "fechaProcesoCan"
    ];
    /// <summary>
    /// Rebuilt on every read from the latest execution, and empty before any search completes. "Ya
    /// registrados" is Found minus Pending: for example, 120 found and 45 pending shows 75.
    /// </summary>
    private IReadOnlyList<DashboardKpi> Kpis => execution is null ? [] :
    [
        new("CFDI encontrados", execution.Found.Count, "N0", "primary", "Resultado del portal SAT"),
        new("Pendientes API", execution.Pending, "N0", "warning", "Después de validar duplicados"),
        new("XML cargados", execution.Uploaded, "N0", "success", "Procesados por ObleNo"),
        new("Incidencias XML", execution.Unavailable, "N0", "danger", "Errores reales de descarga, carga o lectura"),
        new("Intervalos limitados", execution.SearchWarnings.Count, "N0", "warning", "Límite persistente del SAT"),
        new("Ya registrados", execution.Found.Count - execution.Pending, "N0", "income", "Sin descarga duplicada")
    ];

    /// <summary>
    /// The handler is attached before StartAsync, so any Changed raised while the coordinator
    /// starts is already rendered.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Automation.Changed += AutomationChanged;
        await Automation.StartAsync(Lifetime.Token);
        // An existing session for the selected taxpayer skips login entirely. A configured
        // certificate is tried next. Only without either does the page open a CAPTCHA session.
        if (Service.IsPortalAuthenticatedForSelectedTaxpayer)
        {
            authenticated = true;
            Notice = "La sesión SAT continúa activa.";
        }
        else if (Service.HasConfiguredEFirma)
        {
            await StartAndLoginWithCertificate();
        }
        else
        {
            await Start();
        }
    }

    /// <summary>
    /// Cancels and disposes the previous source before creating a new one, so a new action stops
    /// whatever the last one was waiting on. Linking to Lifetime.Token means leaving the page also
    /// cancels it. An action that calls this twice cancels its own first token, which is why the
    /// certificate path takes the token once and passes it along.
    /// </summary>
    private CancellationToken NewToken()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// Clears authentication, results and progress before asking the portal for a new session. The
    /// new CAPTCHA then replaces any old image.
    /// </summary>
    private Task Start() => RunAsync(async () =>
    {
        authenticated = false;
        execution = null;
        progress = null;
        var result = await Service.StartAsync(NewToken());
        captcha = result.Captcha ?? [];
        Notice = result.Message;
    });
    /// <summary>
    /// Gets a new CAPTCHA only; authentication, results and progress stay as they are.
    /// </summary>
    private Task RefreshCaptcha() => RunAsync(async () =>
    {
        var result = await Service.RefreshCaptchaAsync(NewToken());
        captcha = result.Captcha ?? [];
        Notice = result.Message;
    });
    /// <summary>
    /// The value comes from the access panel. The CAPTCHA is replaced only when the result carries
    /// a new one, so a failed attempt without an image keeps the previous one on screen.
    /// </summary>
    private Task LoginPassword(string value) => RunAsync(async () =>
    {
        var result = await Service.LoginWithPasswordAsync(value, NewToken());
        authenticated = result.Authenticated;
        Notice = result.Message;
        if (result.Captcha is not null) captcha = result.Captcha;
    });
    /// <summary>
    /// Does not catch errors itself, because LoginCertificateCore turns both a refused login and a
    /// WorkflowException into the CAPTCHA fallback.
    /// </summary>
    private Task LoginCertificate() => RunAsync(async () =>
    {
        certificateAttempting = true;
        try { await LoginCertificateCore(NewToken()); }
        finally { certificateAttempting = false; }
    });

    /// <summary>
    /// Both steps share one token, so a later action cancels the start and the login together. A
    /// WorkflowException from StartForCertificateAsync goes to the same CAPTCHA fallback as a
    /// failed login. Exceptions of any other type propagate to RunAsync.
    /// </summary>
    private Task StartAndLoginWithCertificate() => RunAsync(async () =>
    {
        authenticated = false;
        execution = null;
        progress = null;
        captcha = [];
        var token = NewToken();
        certificateAttempting = true;
        try
        {
            await Service.StartForCertificateAsync(token);
            await LoginCertificateCore(token);
        }
        catch (WorkflowException ex)
        {
            await PrepareCaptchaFallback(ex.Message, token);
        }
        finally { certificateAttempting = false; }
    });

    /// <summary>
    /// Clears the CAPTCHA on success so no old image lingers once the connected view is shown. A
    /// refused result and a WorkflowException both end in PrepareCaptchaFallback, carrying the SAT
    /// message.
    /// </summary>
    private async Task LoginCertificateCore(CancellationToken token)
    {
        try
        {
            var result = await Service.LoginWithCertificateAsync(token);
            authenticated = result.Authenticated;
            if (result.Authenticated)
            {
                captcha = [];
                Notice = result.Message;
            }
            else
            {
                await PrepareCaptchaFallback(result.Message, token);
            }
        }
        catch (WorkflowException ex)
        {
            await PrepareCaptchaFallback(ex.Message, token);
        }
    }

    /// <summary>
    /// Marks the session unauthenticated and fetches a CAPTCHA so the user can retry with a
    /// password. The SAT message is trimmed and kept unchanged if it already mentions CAPTCHA in
    /// any letter case; otherwise a hint is appended. Example: " Firma inválida " becomes "Firma
    /// inválida Intenta ingresar con contraseña y CAPTCHA.". If the refresh also throws a
    /// WorkflowException, the image is cleared and both messages are combined. Other exception
    /// types propagate.
    /// </summary>
    private async Task PrepareCaptchaFallback(string satMessage, CancellationToken token)
    {
        authenticated = false;
        try
        {
            var result = await Service.RefreshCaptchaAsync(token);
            captcha = result.Captcha ?? [];
            var detail = satMessage.Trim();
            Notice = detail.Contains("CAPTCHA", StringComparison.OrdinalIgnoreCase)
                ? detail
                : detail + " Intenta ingresar con contraseña y CAPTCHA.";
        }
        catch (WorkflowException captchaError)
        {
            captcha = [];
            Notice = satMessage.Trim() + " No fue posible generar un CAPTCHA nuevo: " + captchaError.Message;
        }
    }

    /// <summary>
    /// Shows a placeholder stage with Total 0, so the card appears without a bar until the first
    /// real report arrives. The reporter forwards each report to UpdateProgress, which applies it
    /// on the renderer's dispatcher whichever thread it comes from.
    /// </summary>
    private Task Execute(SatDownloadFilter filter) => RunAsync(async () =>
    {
        execution = null;
        progress = new("search", "Preparando consulta…", 0, 0, "");
        var reporter = new Progress<SatDownloadProgress>(UpdateProgress);
        var token = NewToken();
        try
        {
            execution = await Automation.ExecuteManualAsync(filter, reporter, token);
            progress = null;
            Notice = execution.Message;
        }
        catch (SatSessionExpiredException)
        {
            progress = new("session", "Reiniciando Edge y la conexión con el SAT…", 0, 0, "");
            authenticated = false;
            captcha = [];
            var login = await Service.RestartExpiredSessionAsync(token);
            captcha = login.Captcha ?? [];
            progress = null;
            Notice = login.Message;
        }
    });

    /// <summary>
    /// async void because Progress&lt;T&gt; takes an Action. StateHasChanged is called explicitly
    /// because these reports do not come from a UI event. Exceptions are passed to
    /// DispatchExceptionAsync, since in an async void method they would otherwise never reach the
    /// component.
    /// </summary>
    private async void UpdateProgress(SatDownloadProgress value)
    {
        try
        {
            await InvokeAsync(() =>
            {
                progress = value;
                StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            await DispatchExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Clears the previous search result and recovery summary so only this run's totals are shown.
    /// It uses the same reporter pattern as Execute.
    /// </summary>
    private Task RecoverPending() => RunAsync(async () =>
    {
        execution = null;
        pendingRecovery = null;
        progress = new(
            "pending",
            "Consultando XML pendientes…",
            0,
            0,
            "");
        var reporter = new Progress<SatDownloadProgress>(UpdateProgress);
        pendingRecovery = await Automation.RecoverPendingXmlAsync(reporter, NewToken());
        progress = null;
        Notice = pendingRecovery.Message;
    });

    /// <summary>
    /// Not wrapped in RunAsync, so it stays usable while another action is in progress. It stops
    /// both the coordinator's active run and this page's token, but does not dispose the source;
    /// the next NewToken does that.
    /// </summary>
    private void Cancel()
    {
        Automation.CancelActive();
        request?.Cancel();
        progress = null;
        Notice = "Consulta cancelada.";
    }

    /// <summary>
    /// The value is the edited configuration coming back from SatAutomationPanel.
    /// </summary>
    private Task SaveAutomation(CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaSAT value) => RunAsync(async () =>
    {
        await Automation.SaveAsync(value, NewToken());
        Notice = "Configuración local guardada para este equipo y contribuyente.";
    });
    /// <summary>
    /// The notice is read from the coordinator's snapshot after the run finishes, not from a return
    /// value.
    /// </summary>
    private Task RunAutomation() => RunAsync(async () =>
    {
        await Automation.RunNowAsync(NewToken());
        Notice = Automation.Snapshot.Message;
    });
    /// <summary>
    /// Only signals the coordinator; this page's own request token is left running.
    /// </summary>
    private Task CancelAutomation() { Automation.CancelActive(); Notice = "Cancelación solicitada."; return Task.CompletedTask; }

    /// <summary>
    /// Changed may be raised off the render context, so the re-render is marshalled through
    /// InvokeAsync. Errors go to DispatchExceptionAsync for the same async void reason as
    /// UpdateProgress.
    /// </summary>
    private async void AutomationChanged()
    {
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            await DispatchExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Closes the portal session and then opens a new CAPTCHA session within the same action. Old
    /// results stay in their fields but are hidden once authenticated is false.
    /// </summary>
    private Task Disconnect() => RunAsync(async () =>
    {
        await Service.CloseAsync(NewToken());
        authenticated = false;
        captcha = [];
        await StartCore();
    });

    /// <summary>
    /// The body of Start without its resets or the RunAsync wrapper, so Disconnect can call it
    /// inside its own action. Its NewToken call replaces the token that CloseAsync just used.
    /// </summary>
    private async Task StartCore()
    {
        var result = await Service.StartAsync(NewToken());
        captcha = result.Captcha ?? [];
        Notice = result.Message;
    }
    /// <summary>
    /// An empty URI navigates to the app's base address. Keys only reach this handler because the
    /// root div is made focusable with tabindex 0.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { Navigation.NavigateTo(""); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each sequence number is a fixed literal that identifies its position across renders, so
    /// Blazor's diff can match frames. When editing, keep them unique and do not reuse numbers
    /// between branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sat-download-view");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        __builder.OpenComponent<IconPage>(4);
        __builder.AddComponentParameter(5, "Title", "Descarga XML SAT");
        __builder.AddComponentParameter(6, "Description", "Consulta, valida y descarga CFDI directamente del portal del SAT mediante Microsoft Edge y Playwright.");
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<SessionGate>(8);
            __builder2.AddAttribute(9, "ChildContent", (RenderFragment)(__builder3 => {
                __builder3.OpenComponent<WorkflowFeedback>(10);
                __builder3.AddComponentParameter(11, "Error", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Error));
                __builder3.AddComponentParameter(12, "Notice", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Notice));
                __builder3.AddComponentParameter(13, "Busy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy));
                __builder3.CloseComponent();
                // The automation panel appears only once the coordinator has loaded a
                // configuration.
                if (Automation.Configuration is not null)
                {
                    __builder3.OpenComponent<SatAutomationPanel>(14);
                    __builder3.AddComponentParameter(15, "Configuration", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaSAT>(Automation.Configuration));
                    __builder3.AddComponentParameter(16, "Snapshot", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ObleNo.Application.Downloads.SatAutomationSnapshot>(Automation.Snapshot));
                    // Adding IsRunning keeps controls disabled while a background automation run
                    // is active, even when this page itself is idle.
                    __builder3.AddComponentParameter(17, "Busy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy || Automation.IsRunning));
                    __builder3.AddComponentParameter(18, "SaveConfiguration", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaSAT>>(EventCallback.Factory.Create<CalnoTia.Objetos.Licencias.oUsuarioContribuyenteDescargaSAT>(this, SaveAutomation)));
                    __builder3.AddComponentParameter(19, "RunRequested", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, RunAutomation)));
                    __builder3.AddComponentParameter(20, "CancelRequested", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, CancelAutomation)));
                    __builder3.CloseComponent();
                }
                // Unauthenticated shows login, CAPTCHA refresh and certificate options; otherwise
                // the connected actions, filters and results follow.
                if (!authenticated)
                {
                    __builder3.OpenComponent<SatPortalAccess>(21);
                    __builder3.AddComponentParameter(22, "Captcha", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(CaptchaSource));
                    __builder3.AddComponentParameter(23, "Busy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy));
                    __builder3.AddComponentParameter(24, "CertificateAttempting", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(certificateAttempting));
                    __builder3.AddComponentParameter(25, "LoginWithPassword", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, LoginPassword)));
                    __builder3.AddComponentParameter(26, "LoginWithCertificate", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, LoginCertificate)));
                    __builder3.AddComponentParameter(27, "RefreshCaptcha", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, RefreshCaptcha)));
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenElement(28, "div");
                    __builder3.AddAttribute(29, "class", "sat-connected");
                    __builder3.AddMarkupContent(30, "<div><span class=\"sat-connected-dot\"></span><span><strong>Conectado al SAT</strong><small>La sesión corresponde al contribuyente seleccionado.</small></span></div>");
                    __builder3.OpenElement(31, "div");
                    __builder3.AddAttribute(32, "class", "sat-connected-actions");
                    __builder3.OpenComponent<IconButton>(33);
                    __builder3.AddComponentParameter(34, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy || Automation.IsRunning));
                    __builder3.AddComponentParameter(35, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, RecoverPending)));
                    __builder3.AddAttribute(36, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(37, "Recuperar XML pendientes");
                    }));
                    __builder3.CloseComponent();
                    __builder3.OpenComponent<IconButton>(38);
                    __builder3.AddComponentParameter(39, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy || Automation.IsRunning));
                    __builder3.AddComponentParameter(40, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, Disconnect)));
                    __builder3.AddAttribute(41, "ChildContent", (RenderFragment)(__builder4 => {
                        __builder4.AddContent(42, "Desconectar");
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(43, "\n        ");
                    __builder3.OpenComponent<SatDownloadFilters>(44);
                    __builder3.AddComponentParameter(45, "Busy", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Busy || Automation.IsRunning));
                    __builder3.AddComponentParameter(46, "Search", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<ObleNo.Application.Downloads.SatDownloadFilter>>(EventCallback.Factory.Create<ObleNo.Application.Downloads.SatDownloadFilter>(this, Execute)));
                    __builder3.AddComponentParameter(47, "CancelSearch", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, Cancel)));
                    __builder3.CloseComponent();
                    // Any non-null progress shows the card. The numeric bar appears only when
                    // Total is positive, which matches the guard in ProgressPercent.
                    if (progress is not null)
                    {
                        __builder3.OpenElement(48, "section");
                        __builder3.AddAttribute(49, "class", "sat-progress-card");
                        __builder3.OpenElement(50, "div");
                        __builder3.OpenElement(51, "span");
                        // The null-forgiving operator only silences the compiler; the enclosing
                        // check already ensures progress is set.
                        __builder3.AddContent(52, SatDownloadProgressFormatter.Stage(progress!.Stage));
                        __builder3.CloseElement();
                        __builder3.OpenElement(53, "strong");
                        __builder3.AddContent(54, progress.Message);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        if (progress.Total > 0)
                        {
                            __builder3.OpenComponent<IconProgress>(55);
                            __builder3.AddComponentParameter(56, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(ProgressPercent));
                            __builder3.AddComponentParameter(57, "Label", $"{progress.Current:N0} de {progress.Total:N0}");
                            __builder3.CloseComponent();
                        }
                        __builder3.CloseElement();
                    }
                    // Shown after a pending recovery. Remaining appears twice, as the header count
                    // and again as the last metric.
                    if (pendingRecovery is not null)
                    {
                        __builder3.OpenElement(58, "section");
                        __builder3.AddAttribute(59, "class", "sat-results sat-recovery-summary");
                        __builder3.OpenElement(60, "header");
                        __builder3.AddMarkupContent(61, "<div><span>RECUPERACIÓN POR UUID</span><h2>XML vigentes pendientes</h2></div>");
                        __builder3.OpenElement(62, "strong");
                        __builder3.AddContent(63, pendingRecovery.Remaining.ToString("N0"));
                        __builder3.AddContent(64, " pendientes");
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(65, "\n                ");
                        __builder3.OpenElement(66, "div");
                        __builder3.AddAttribute(67, "class", "sat-recovery-metrics");
                        __builder3.OpenElement(68, "span");
                        __builder3.AddMarkupContent(69, "<small>Solicitados</small>");
                        __builder3.OpenElement(70, "strong");
                        __builder3.AddContent(71, pendingRecovery.Requested.ToString("N0"));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.OpenElement(72, "span");
                        __builder3.AddMarkupContent(73, "<small>Encontrados</small>");
                        __builder3.OpenElement(74, "strong");
                        __builder3.AddContent(75, pendingRecovery.Found.ToString("N0"));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.OpenElement(76, "span");
                        __builder3.AddMarkupContent(77, "<small>Procesados</small>");
                        __builder3.OpenElement(78, "strong");
                        __builder3.AddContent(79, pendingRecovery.Uploaded.ToString("N0"));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.OpenElement(80, "span");
                        __builder3.AddMarkupContent(81, "<small>Restantes</small>");
                        __builder3.OpenElement(82, "strong");
                        __builder3.AddContent(83, pendingRecovery.Remaining.ToString("N0"));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    // Everything below reflects the last completed manual search: KPIs, issue and
                    // limit sections, then the grid of found documents.
                    if (execution is not null)
                    {
                        __builder3.OpenComponent<DashboardKpis>(84);
                        __builder3.AddComponentParameter(85, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<DashboardKpi>>(Kpis));
                        __builder3.CloseComponent();
                        // Issues are listed one per UUID with status and reason, and the section
                        // appears only when at least one exists.
                        if (execution.Issues.Count > 0)
                        {
                            __builder3.OpenElement(86, "section");
                            __builder3.AddAttribute(87, "class", "sat-unavailable");
                            __builder3.AddAttribute(88, "role", "status");
                            __builder3.OpenElement(89, "header");
                            __builder3.AddMarkupContent(90, "<div><span>DESCARGA OMITIDA</span><h2>CFDI no procesados</h2></div>");
                            __builder3.OpenElement(91, "strong");
                            __builder3.AddContent(92, execution.Issues.Count.ToString("N0"));
                            __builder3.AddContent(93, " registros");
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(94, "\n                    ");
                            __builder3.AddMarkupContent(95, "<p>Estos comprobantes sí se enviaron a validación para actualizar su estatus en ObleNo. El proceso continuó con los demás XML y conservó el motivo de cada incidencia.</p>\n                    ");
                            __builder3.OpenElement(96, "ul");
                            foreach (var issue in execution.Issues)
                            {
                                __builder3.OpenElement(97, "li");
                                __builder3.OpenElement(98, "strong");
                                __builder3.AddContent(99, issue.Uuid);
                                __builder3.CloseElement();
                                __builder3.OpenElement(100, "span");
                                __builder3.AddContent(101, issue.Status);
                                __builder3.AddMarkupContent(102, " · ");
                                __builder3.AddContent(103, issue.Reason);
                                __builder3.CloseElement();
                                __builder3.CloseElement();
                            }
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                        }
                        // Each warning is an interval shown with its full From timestamp and only
                        // the time of To, so a range within one day reads compactly.
                        if (execution.SearchWarnings.Count > 0)
                        {
                            __builder3.OpenElement(104, "section");
                            __builder3.AddAttribute(105, "class", "sat-unavailable sat-limit-warning");
                            __builder3.AddAttribute(106, "role", "alert");
                            __builder3.OpenElement(107, "header");
                            __builder3.AddMarkupContent(108, "<div><span>LÍMITE DEL PORTAL</span><h2>Intervalos posiblemente incompletos</h2></div>");
                            __builder3.OpenElement(109, "strong");
                            __builder3.AddContent(110, execution.SearchWarnings.Count.ToString("N0"));
                            __builder3.AddContent(111, " intervalos");
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(112, "\n                    ");
                            __builder3.AddMarkupContent(113, "<p>ObleNo aisló primero las operaciones de las 00:00:00 y subdividió el resto hasta intervalos de una hora. Para evitar ciclos extensos, los intervalos que todavía superan 500 registros deben consultarse mediante Descarga XML WS SAT.</p>\n                    ");
                            __builder3.OpenElement(114, "ul");
                            foreach (var warning in execution.SearchWarnings)
                            {
                                __builder3.OpenElement(115, "li");
                                __builder3.OpenElement(116, "strong");
                                __builder3.AddContent(117, warning.From.ToString("dd/MM/yyyy HH:mm:ss"));
                                __builder3.AddMarkupContent(118, "–");
                                __builder3.AddContent(119, warning.To.ToString("HH:mm:ss"));
                                __builder3.CloseElement();
                                __builder3.OpenElement(120, "span");
                                __builder3.AddContent(121, warning.Message);
                                __builder3.CloseElement();
                                __builder3.CloseElement();
                            }
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                        }
                        __builder3.OpenElement(122, "section");
                        __builder3.AddAttribute(123, "class", "sat-results");
                        __builder3.OpenElement(124, "header");
                        __builder3.AddMarkupContent(125, "<div><span>RESULTADOS DEL PORTAL</span><h2>CFDI encontrados</h2></div>");
                        __builder3.OpenElement(126, "strong");
                        __builder3.AddContent(127, execution.Found.Count.ToString("N0"));
                        __builder3.AddContent(128, " registros");
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(129, "\n                ");
                        // The grid receives Found directly, limited to the ResultColumns keys.
                        __builder3.OpenComponent<FiscalDetailGrid<SatPortalDocument>>(130);
                        __builder3.AddComponentParameter(131, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<SatPortalDocument>>(execution.Found));
                        __builder3.AddComponentParameter(132, "IncludedColumns", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IReadOnlyList<string>>(ResultColumns));
                        __builder3.AddComponentParameter(133, "Title", "Descarga XML SAT");
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribes first so coordinator events no longer trigger renders for a disposed page. It
    /// then cancels and disposes the open request before calling Dispose, and returns an already
    /// completed ValueTask.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Automation.Changed -= AutomationChanged;
        request?.Cancel();
        request?.Dispose();
        Dispose();
        return default;
    }
}
