/*
 * Plays a splash video when options allow it and the process runs on Windows, starting playback
 * through interop after the first render. Otherwise, or when playback fails or the video errors,
 * it swaps to a static IconSplash and finishes after 2.5 seconds. The finished and fallback flags
 * keep Finished to at most one call, and the lifetime token stops a pending delay once the
 * component is disposed.
 */
namespace ObleNo.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

public class StartupSplash : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private StartupPresentationOptions Options { get; set; } = default!;
    [Parameter] public EventCallback Finished { get; set; }
    private readonly CancellationTokenSource lifetime = new();
    private bool useVideo;
    private bool finished;
    private bool fallback;
    private ElementReference video;
    private StartupVideoInterop? player;
    protected override void OnInitialized() => useVideo = Options.UseVideo;
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The video reference is only captured during rendering, so playback cannot start before
        // the first render completes.
        if (!firstRender) return;
        if (!useVideo || !OperatingSystem.IsWindows())
        {
            await UseFallbackAsync();
            return;
        }
        player = new StartupVideoInterop(JS);
        // A browser that refuses to play the video gets the static splash.
        if (!await player.StartAsync(video)) await UseFallbackAsync();
    }
    private async Task UseFallbackAsync()
    {
        // A failed start and the onerror event can both land here; the flags make the second call
        // return.
        if (finished || fallback) return;
        fallback = true;
        useVideo = false;
        // Re-rendering with useVideo false replaces the video element with IconSplash.
        StateHasChanged();
        try
        {
            // Disposal cancels this delay; the filter swallows only that cancellation, so Finished
            // is not raised afterwards.
            await Task.Delay(2500, lifetime.Token);
            await FinishAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }
    private async Task FinishAsync()
    {
        // Reached from both onended and the fallback timer; the checks make Finished fire once and
        // never after disposal.
        if (finished || lifetime.IsCancellationRequested) return;
        finished = true;
        await Finished.InvokeAsync();
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends any pending fallback delay before the player and token source are
        // released.
        lifetime.Cancel();
        if (player is not null) await player.DisposeAsync();
        lifetime.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (useVideo)
        {
            builder.OpenElement(0, "video");
            builder.AddAttribute(1, "class", "startup-video");
            builder.AddAttribute(2, "src", "media/ObleNo_splash.mp4");
            builder.AddAttribute(3, "autoplay");
            builder.AddAttribute(4, "muted");
            builder.AddAttribute(5, "playsinline");
            builder.AddAttribute(6, "preload", "auto");
            builder.AddAttribute(7, "aria-label", "Bienvenido a ObleNo");
            builder.AddAttribute(8, "onended", EventCallback.Factory.Create<EventArgs>(this, FinishAsync));
            builder.AddAttribute(9, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, UseFallbackAsync));
            builder.AddElementReferenceCapture(10, value => video = value);
            builder.CloseElement();
            return;
        }
        builder.OpenComponent<IconSplash>(11);
        builder.CloseComponent();
    }
}
