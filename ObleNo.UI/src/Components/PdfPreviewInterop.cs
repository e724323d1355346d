/*
 * Shows document bytes inside a page element through a JavaScript module, then releases what the
 * module created. ShowAsync stores the running task so that DisposeAsync can wait for it.
 * DisposeAsync then calls release with the handle that show returned and disposes the module
 * reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ObleNo.UI.Components;

/// <summary>Puente JS aislado para mostrar el documento oficial sin recurrir a HTML inseguro.</summary>
internal sealed class PdfPreviewInterop(IJSRuntime js) : IAsyncDisposable
{
    internal const string ModulePath = "./_content/ObleNo.UI/Components/PdfPreview.razor.js";
    internal const string ShowMethod = "show";
    internal const string ReleaseMethod = "release";
    private IJSObjectReference? module;
    private string? resource;
    private bool disposed;
    private Task? showing;

    public Task ShowAsync(ElementReference element, byte[] bytes)
        => showing = ShowCoreAsync(element, bytes);

    private async Task ShowCoreAsync(ElementReference element, byte[] bytes)
    {
        module = await js.InvokeAsync<IJSObjectReference>("import", ModulePath);
        // If disposal began during the import, show is skipped, so no resource is created after
        // release has already run.
        if (disposed) return;
        resource = await module.InvokeAsync<string>(ShowMethod, element, bytes);
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            // JavaScript errors from the show call are ignored so that cleanup still goes ahead,
            // and a dropped connection ends disposal quietly.
            if (showing is not null) try { await showing; } catch (JSException) { }
            if (module is not null) try
            {
                if (resource is not null) await module.InvokeVoidAsync(ReleaseMethod, resource);
            }
            finally { await module.DisposeAsync(); }
        }
        catch (JSDisconnectedException) { }
    }
}
