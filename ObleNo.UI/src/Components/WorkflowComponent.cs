/*
 * Base component that runs one user operation at a time through RunAsync. Failures become a
 * Spanish message in Error, and only the exception type is logged. Disposal cancels Lifetime for
 * operations that observe it.
 */
using ObleNo.Application;
using ObleNo.Application.Access;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
namespace ObleNo.UI.Components;

public abstract class WorkflowComponent : ComponentBase, IDisposable
{
    [Inject] protected ILogger<WorkflowComponent> Logger { get; set; } = null!;
    protected CancellationTokenSource Lifetime { get; } = new();
    protected bool Busy { get; private set; }
    protected string? Error { get; private set; }
    protected string? Notice { get; set; }

    protected async Task RunAsync(Func<Task> operation)
    {
        // A call made while another is running is dropped, not queued.
        if (Busy) return;
        // Earlier messages are cleared so only the outcome of this run shows.
        Busy = true; Error = Notice = null;
        // Cancellation ends the run quietly with no Error set.
        try { await operation(); }
        catch (OperationCanceledException) { }
        catch (WorkflowException exception) { Error = exception.Message; }
        catch (RemoteServiceException exception)
        {
            // Logs the type name only, keeping exception details out of the log.
            Logger.LogWarning("API operation failed: {Type}", exception.GetType().Name);
            Error = "No se pudo completar la operación con ObleNo. Revisa tu conexión e intenta nuevamente.";
        }
        catch (Exception exception)
        {
            Logger.LogError("Desktop operation failed: {Type}", exception.GetType().Name);
            Error = "No se pudo completar la operación. Intenta nuevamente.";
        }
        finally { Busy = false; }
    }

    public virtual void Dispose()
    {
        // Cancel comes before Dispose so pending work sees the cancellation.
        Lifetime.Cancel();
        Lifetime.Dispose();
        GC.SuppressFinalize(this);
    }
}
