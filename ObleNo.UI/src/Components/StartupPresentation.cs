/*
 * StartupPresentationOptions holds a video flag that is on by default. StartupVideoInterop imports
 * a browser module and calls its start function on a video element. It keeps that call's task so
 * that disposal can wait for it to end before releasing the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
namespace ObleNo.UI.Components;

public sealed class StartupPresentationOptions
{
    public bool UseVideo { get; set; } = true;
}

/// <summary>
/// Owns the browser-video lifetime. Disposing cancels startup, waits for the
/// pending start operation and discards the loaded JavaScript module.
/// </summary>
internal sealed class StartupVideoInterop(IJSRuntime js) : IAsyncDisposable
{
    internal const string ModulePath =
        "./_content/ObleNo.UI/Components/StartupSplash.razor.js";
    /// <summary>
    /// The five-second limit starts counting at construction and covers both the import and the
    /// start call.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new(TimeSpan.FromSeconds(5));
    private Task<bool>? starting;
    private IJSObjectReference? module;
    private bool disposed;

    public Task<bool> StartAsync(ElementReference video) =>
        starting = StartCoreAsync(video);

    private async Task<bool> StartCoreAsync(ElementReference video)
    {
        module = await js.InvokeAsync<IJSObjectReference>(
            "import", lifetime.Token, ModulePath);
        // If disposal began during the import, start is skipped and false is returned; the module
        // is still released by DisposeAsync.
        return disposed is false && await module.InvokeAsync<bool>(
            "start", lifetime.Token, video);
    }

    public async ValueTask DisposeAsync()
    {
        disposed = true;
        lifetime.Cancel();
        try
        {
            if (starting is not null)
            {
                // Failures and cancellation of the pending start are expected here, because
                // disposal has just cancelled it.
                try { await starting; }
                catch (JSException) { } catch (OperationCanceledException) { }
            }
            // The module is released only after start has settled, so it is not freed while still
            // in use.
            if (module is not null) await module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        finally { lifetime.Dispose(); }
    }
}
