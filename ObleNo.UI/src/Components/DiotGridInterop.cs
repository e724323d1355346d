/*
 * Ties the editable DIOT grid JavaScript module to a component root element. InitializeAsync
 * imports the module and passes the element to its initialize export. DisposeAsync calls the
 * dispose export only if initialization finished, then releases the module reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace ObleNo.UI.Components;

internal sealed class DiotGridInterop : IAsyncDisposable
{
    internal const string ModulePath = "./_content/ObleNo.UI/Components/DiotEditableGrid.razor.js";
    internal const string InitializeMethod = "initialize";
    internal const string DisposeMethod = "dispose";

    private readonly IJSRuntime js;
    private IJSObjectReference? module;
    private ElementReference root;
    private bool initialized;

    public DiotGridInterop(IJSRuntime js) => this.js = js;

    public async ValueTask InitializeAsync(ElementReference element)
    {
        root = element;
        module = await js.InvokeAsync<IJSObjectReference>("import", ModulePath);
        await module.InvokeVoidAsync(InitializeMethod, root);
        // This is set only after the JS initialize call returns, so a failed initialize skips the
        // JS dispose call.
        initialized = true;
    }

    public async ValueTask DisposeAsync()
    {
        // The outer try swallows a lost JS connection during teardown, so disposal never fails for
        // that reason.
        try
        {
            if (module is null) return;
            try
            {
                if (initialized) await module.InvokeVoidAsync(DisposeMethod, root);
            }
            finally
            {
                // Runs even if the dispose export throws, so the module reference is always
                // released.
                await module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException) { }
    }
}
