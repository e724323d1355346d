namespace ObleNo.Application.Access;

/// <summary>
/// Starts the access check while the splash plays. PrepareAsync runs the check once however often
/// it is called; its result is handed out once, to the first page that takes it.
/// </summary>
public sealed class DesktopStartupService(DesktopAccessService access)
{
    private readonly object gate = new();
    private Task? preparation;
    private AccessResult? prepared;
    private bool opened;

    /// <summary>
    /// Raised once, when the splash ends and the window should show the workspace.
    /// </summary>
    public event Action? WorkspaceOpened;

    public Task PrepareAsync(CancellationToken ct)
    {
        lock (gate)
        {
            // A failed or cancelled preparation is started again by the next caller.
            if (preparation is null || preparation.IsFaulted || preparation.IsCanceled) preparation = PrepareCoreAsync(ct);
            return preparation.WaitAsync(ct);
        }
    }

    public AccessResult? TakePreparedResult()
    {
        lock (gate)
        {
            var result = prepared;
            prepared = null;
            return result;
        }
    }

    public void OpenWorkspace()
    {
        lock (gate)
        {
            if (opened) return;
            opened = true;
        }
        WorkspaceOpened?.Invoke();
    }

    private async Task PrepareCoreAsync(CancellationToken ct)
    {
        var result = await access.InitializeAsync(ct);
        lock (gate) prepared = result;
    }
}
