/*
 * Layout for signed-in screens. When no session is authenticated it renders only a redirect to the
 * access page. Otherwise it builds the sidebar and a header with theme, sidebar, taxpayer,
 * license, logout and update controls. It also renders the routed page inside an error boundary, a
 * footer and an artifact panel. Theme and sidebar state live in the shared WorkspaceState. The
 * layout re-renders on Session.Changed and resets the error boundary when its parameters change.
 * Logout and update launch are guarded, time-limited operations whose progress and errors reach
 * the header as parameters.
 */
#pragma warning disable 1591

namespace ObleNo.UI.Layout
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using ObleNo.UI;
    using ObleNo.UI.Components;
    using ObleNo.UI.Layout;

    public class MainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// True only while LaunchUpdate is running; it blocks a second launch and is passed to the
        /// header as UpdateBusy.
        /// </summary>
        private bool launchingUpdate;
        /// <summary>
        /// Message shown by the header; null means no error, and each new launch attempt clears it
        /// first.
        /// </summary>
        private string? updateError;
        /// <summary>
        /// Set by the reference capture on the ErrorBoundary; it is null until the first render.
        /// </summary>
        private ErrorBoundary? errorBoundary;

        /// <summary>
        /// Resolves optional services; GetService yields null for unregistered types, which the
        /// code treats as absent instead of failing.
        /// </summary>
        [Inject] private IServiceProvider Services { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private ObleNo.Application.Access.DesktopAccessService Access { get; set; } = null!;
        [Inject] private ObleNo.Application.Access.DesktopSession Session { get; set; } = null!;
        [Inject] private ObleNo.Application.Workspace.WorkspaceState Workspace { get; set; } = null!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Without a session only the redirect renders, with none of the workspace chrome.
            if (!Session.IsAuthenticated)
            {
                __builder.OpenComponent<ObleNo.UI.Components.RedirectToAccess>(38);
                __builder.CloseComponent();

                return;
            }
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "icon-app");
            __builder.AddAttribute(2, "data-theme", Workspace.IsDark ? "dark" : "light");
            // bool.ToString gives True or False; lowercasing yields the true or false attribute
            // values.
            __builder.AddAttribute(3, "data-collapsed", Workspace.IsSidebarCollapsed.ToString().ToLowerInvariant());
            __builder.AddMarkupContent(
                4,
                "<a class=\"skip-link\" href=\"#workspace\">Saltar al contenido</a>\n    ");
            __builder.OpenComponent<ObleNo.UI.Components.IconSidebar>(5);
            __builder.AddComponentParameter(6, "Collapsed", Workspace.IsSidebarCollapsed);
            __builder.CloseComponent();
            __builder.AddMarkupContent(
                7,
                "\n    ");
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "app-main");
            __builder.OpenComponent<ObleNo.UI.Components.IconHeader>(10);
            __builder.AddComponentParameter(11, "IsDark", Workspace.IsDark);
            __builder.AddComponentParameter(12, "Collapsed", Workspace.IsSidebarCollapsed);
            __builder.AddComponentParameter(13, "TaxpayerName", Session.SelectedTaxpayer?.Name);
            __builder.AddComponentParameter(14, "TaxpayerRfc", Session.SelectedTaxpayer?.Rfc);
            __builder.AddComponentParameter(15, "ThemeChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ToggleTheme));
            __builder.AddComponentParameter(16, "SidebarChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ToggleSidebar));
            __builder.AddComponentParameter(17, "License", Session.LicenseDetails);
            __builder.AddComponentParameter(18, "Logout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, Logout));
            // Callbacks created with this component as receiver re-render it while a handler
            // awaits and again when it finishes, so the busy state and any error reach the header.
            __builder.AddComponentParameter(19, "UpdateRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, LaunchUpdate));
            __builder.AddComponentParameter(20, "UpdateBusy", launchingUpdate);
            __builder.AddComponentParameter(21, "UpdateError", updateError);
            __builder.CloseComponent();
            __builder.AddMarkupContent(
                22,
                "\n        ");
            __builder.OpenElement(23, "main");
            __builder.AddAttribute(24, "id", "workspace");
            __builder.AddAttribute(25, "tabindex", "-1");
            // Only the page body is inside the boundary, so the sidebar, header and footer keep
            // working when a page throws.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.ErrorBoundary>(26);
            __builder.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(28, Body);
            }
            ));
            __builder.AddAttribute(29, "ErrorContent", (Microsoft.AspNetCore.Components.RenderFragment<System.Exception>)((context) => (__builder2) =>
            {
                __builder2.OpenComponent<ObleNo.UI.Components.IconCard>(30);
                __builder2.AddAttribute(31, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddMarkupContent(32, "<h1>No se pudo mostrar esta pantalla</h1>\n                        ");
                    __builder3.AddMarkupContent(33, "<p>Vuelve al inicio para continuar.</p>\n                        ");
                    __builder3.AddMarkupContent(34, "<a class=\"icon-button\" href=\"/\">Volver al inicio</a>");
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddComponentReferenceCapture(39, (__value) => errorBoundary = (ErrorBoundary)__value);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(
                35,
                "\n        ");
            __builder.AddMarkupContent(
                36,
                "<footer class=\"app-footer\"><span>ObleNo <span class=\"muted\">· Desktop</span></span><span>Control y claridad para tu información fiscal.</span></footer>\n        ");
            __builder.OpenComponent<ObleNo.UI.Components.ArtifactPanel>(37);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            
        }

        private void ToggleTheme() => Workspace.ToggleTheme();
        private void ToggleSidebar() => Workspace.ToggleSidebar();

        protected override void OnInitialized()
        {
            Session.Changed += SessionChanged;
        }

        /// <summary>
        /// The router supplies a new Body on each navigation, which sets parameters again. Recover
        /// clears an earlier failure so the next page renders instead of the error card.
        /// </summary>
        protected override void OnParametersSet()
        {
            errorBoundary?.Recover();
        }

        /// <summary>
        /// InvokeAsync marshals the re-render onto the renderer's dispatcher, since Changed may be
        /// raised from another thread; the returned task is not awaited.
        /// </summary>
        private void SessionChanged() => InvokeAsync(StateHasChanged);

        private async Task Logout()
        {
            // Does nothing while a sign-out or shutdown is already underway.
            if (Session.IsSigningOut || Session.IsClosing) return;
            var satAutomation = Services.GetService(typeof(ObleNo.Application.Downloads.SatDownloadAutomationCoordinator))
                as ObleNo.Application.Downloads.SatDownloadAutomationCoordinator;
            // Logout is refused while either download automation coordinator reports that it is
            // running; an unregistered coordinator does not block it.
            if (satAutomation is not null && satAutomation.IsRunning) return;
            var wsSatAutomation = Services.GetService(typeof(ObleNo.Application.Downloads.WsSatAutomationCoordinator))
                as ObleNo.Application.Downloads.WsSatAutomationCoordinator;
            if (wsSatAutomation is not null && wsSatAutomation.IsRunning) return;
            // BeginSignOut and EndSignOut in the finally block bracket the call, so the
            // signing-out state always ends, even if LogoutAsync fails or exceeds its 10 second
            // limit.
            Session.BeginSignOut();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await Access.LogoutAsync(timeout.Token);
            }
            catch
            {
                // Logout is not allowed to leave the resident shell in a signing-out state.
            }
            finally
            {
                Session.EndSignOut();
            }
        }

        private async Task LaunchUpdate()
        {
            // Does nothing while a launch is in progress or when the session reports no available
            // update.
            if (launchingUpdate || !Session.HasAvailableUpdate) return;
            launchingUpdate = true;
            updateError = null;
            try
            {
                if (Services.GetService(typeof(ObleNo.Application.Access.IApplicationUpdateLauncher))
                    is not ObleNo.Application.Access.IApplicationUpdateLauncher launcher)
                {
                    // No launcher is registered, so the attempt ends with this message; the
                    // finally block still clears the busy flag.
                    updateError = "El componente de actualización no está disponible en esta instalación.";
                    return;
                }
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // A cancellation from the 20 second limit surfaces as OperationCanceledException
                // and is reported as a slow start.
                var result = await launcher.LaunchAsync(timeout.Token);
                if (!result.Success) updateError = result.Message;
            }
            catch (OperationCanceledException)
            {
                updateError = "El actualizador tardó demasiado en iniciar. Intenta nuevamente.";
            }
            catch (Exception exception)
            {
                // Any other failure is reported with the exception text appended.
                updateError = "No fue posible iniciar la actualización: " + exception.Message;
            }
            finally
            {
                launchingUpdate = false;
            }
        }

        /// <summary>
        /// Removes the handler added in OnInitialized so session events no longer re-render the
        /// disposed layout.
        /// </summary>
        public void Dispose() => Session.Changed -= SessionChanged;
    }
}

#pragma warning restore 1591
