/*
 * Root component that gates the UI on startup and session state. While the session is closing it
 * shows only a farewell screen. Otherwise it overlays a startup splash until the splash reports
 * completion, then mounts the router, sends signed-out users to the access route, fades the
 * overlay out and removes it. Startup preparation begins before the splash wait and is awaited
 * last, so the two run at the same time. The router fragments read session state on every render,
 * so route guarding follows sign-in and sign-out.
 */
namespace ObleNo.UI;

using ObleNo.Application.Access;
using ObleNo.UI.Components;
using ObleNo.UI.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

public class AppShell : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DesktopStartupService Startup { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    /// <summary>
    /// The overlay stays in the tree until the fade delay ends, so for those 650 ms it renders on
    /// top of the router.
    /// </summary>
    private bool splashVisible = true;
    /// <summary>
    /// Set once the splash has finished; the router is not mounted before that, so no page renders
    /// under the splash.
    /// </summary>
    private bool ready;
    private bool leaving;
    /// <summary>
    /// Completed by the splash's Finished callback; asynchronous continuations keep the rest of
    /// OnInitializedAsync from running inline inside that callback.
    /// </summary>
    private readonly TaskCompletionSource splashFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource lifetime = new();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // A closing session replaces everything, splash and router included, with the shutdown
        // screen; IsClosingFading only adds the fading class.
        if (Session.IsClosing)
        {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "shutdown-screen " + (Session.IsClosingFading
            ? "shutdown-screen-leaving"
            : null));
        __builder.OpenComponent<ObleNo.UI.Components.IconSplash>(2);
        __builder.AddComponentParameter(3, "Message", (object)"Cerrando ObleNo… Hasta pronto.");
        __builder.CloseComponent();
        __builder.CloseElement();
        return;
        }

        if (splashVisible)
        {
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "startup-overlay " + (leaving
            ? "startup-overlay-leaving"
            : null));
        __builder.OpenComponent<ObleNo.UI.Components.StartupSplash>(6);
        __builder.AddComponentParameter(7, "Finished", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, SplashFinished)));
        __builder.CloseComponent();
        __builder.CloseElement();
        }
        if (ready)
        {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(8);
        __builder.AddComponentParameter(9, "AppAssembly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(AppShell).Assembly));
        __builder.AddAttribute(10, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((Microsoft.AspNetCore.Components.RouteData routeData) => (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        // Every page except Login requires authentication; this branch returns early, so it also
        // skips focus handling.
        if (!Session.IsAuthenticated && routeData.PageType != typeof(ObleNo.UI.Pages.Login))
        {
        __builder2.OpenComponent<ObleNo.UI.Components.RedirectToAccess>(11);
        __builder2.CloseComponent();
        return;
        }
        else if (Session.IsAuthenticated && routeData.PageType != typeof(ObleNo.UI.Pages.Login))
        {
        __builder2.OpenComponent<ObleNo.UI.Layout.WorkspaceRouteView>(12);
        __builder2.AddComponentParameter(13, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
        __builder2.CloseComponent();
        }
        else
        {
        // Reached only for the Login page, whether signed in or not. Keying by the current URI
        // recreates the page whenever the address changes.
        __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(14);
        __builder2.AddComponentParameter(15, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
        __builder2.AddComponentParameter(16, "DefaultLayout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(ObleNo.UI.Layout.MainLayout)));
        __builder2.SetKey(Navigation.Uri);
        __builder2.CloseComponent();
        }
        __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(17);
        __builder2.AddComponentParameter(18, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
        __builder2.AddComponentParameter(19, "Selector", ".workspace-view:not([hidden]) h1, .access-card h2");
        __builder2.CloseComponent();
        }));
        __builder.AddAttribute(20, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
        // Unknown routes also redirect signed-out users; signed-in users get a not-available page
        // inside the main layout with a link home.
        if (!Session.IsAuthenticated)
        {
        __builder2.OpenComponent<ObleNo.UI.Components.RedirectToAccess>(21);
        __builder2.CloseComponent();
        }
        else
        {
        __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(22);
        __builder2.AddComponentParameter(23, "Layout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(ObleNo.UI.Layout.MainLayout)));
        __builder2.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
        __builder3.OpenComponent<ObleNo.UI.Components.IconPage>(25);
        __builder3.AddComponentParameter(26, "Title", (object)"Página no disponible");
        __builder3.AddComponentParameter(27, "Description", (object)"Esta sección todavía no está disponible en ObleNo Desktop.");
        __builder3.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
        __builder4.AddMarkupContent(29, "<a class=\"icon-button primary\" href=\"/\">Volver al inicio</a>");
        }));
        __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
        }
        }));
        __builder.CloseComponent();
        }
    }

    /// <summary>
    /// TrySetResult lets only the first Finished callback complete the task; repeated callbacks do
    /// nothing.
    /// </summary>
    private void SplashFinished() => splashFinished.TrySetResult();

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before any await so a sign-out during startup still triggers a redirect.
        Session.Changed += SessionChanged;
        // Only cancellation caused by this component's own disposal is swallowed; other exceptions
        // from preparation propagate.
        try
        {
            // Not awaited here, so preparation runs while the splash is shown.
            var preparation = Startup.PrepareAsync(lifetime.Token);
            await splashFinished.Task.WaitAsync(lifetime.Token);
            // If the component was disposed or the app began closing during the splash, stop
            // before mounting the router.
            if (lifetime.IsCancellationRequested || Session.IsClosing) return;

            ready = true;
            // replace: true keeps the pre-login address out of the back history.
            if (!Session.IsAuthenticated) Navigation.NavigateTo("acceso", replace: true);
            Startup.OpenWorkspace();
            leaving = true;
            // This render shows the router with the fading overlay; the render after the delay
            // removes the overlay.
            StateHasChanged();
            await Task.Delay(650, lifetime.Token);
            splashVisible = false;
            StateHasChanged();
            await preparation;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The handler is async void, so failures go to DispatchExceptionAsync because no caller can
    /// observe them. InvokeAsync moves the work onto the renderer's dispatcher.
    /// </summary>
    private async void SessionChanged()
    {
        try
        {
            await InvokeAsync(() =>
            {
                // During closing the shutdown screen takes over, so no redirect is made.
                if (!Session.IsAuthenticated && !Session.IsClosing) Navigation.NavigateTo("acceso", replace: true);
                StateHasChanged();
            });
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await DispatchExceptionAsync(exception);
        }
    }

    public void Dispose()
    {
        Session.Changed -= SessionChanged;
        // Cancelling before disposal ends pending waits in OnInitializedAsync with
        // OperationCanceledException, which its catch filter accepts.
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
