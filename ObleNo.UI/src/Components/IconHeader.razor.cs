/*
 * Header code-behind that shows the current taxpayer's pending notifications and builds a support
 * link that remembers the page it was opened from. OnInitialized subscribes to the notification
 * service's Changed event, so every change re-renders the header. OnParametersSetAsync loads
 * notifications once per RFC and resets them when the RFC goes blank. Dispose unsubscribes and
 * cancels any load still running, so the component must not be used after it.
 */
using System; using System.Threading; using System.Threading.Tasks; using ObleNo.Application.Access; using ObleNo.Application.Notifications;
using Microsoft.AspNetCore.Components; using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
public partial class IconHeader : IDisposable
{
    [Parameter] public string TaxpayerName { get; set; } = null!;
    [Parameter] public string TaxpayerRfc { get; set; } = null!;
    [Parameter] public bool IsDark { get; set; }
    [Parameter] public bool Collapsed { get; set; }
    [Parameter] public EventCallback ThemeChanged { get; set; }
    [Parameter] public EventCallback SidebarChanged { get; set; }
    [Parameter] public EventCallback Logout { get; set; }
    [Parameter] public EventCallback UpdateRequested { get; set; }
    [Parameter] public bool UpdateBusy { get; set; }
    [Parameter] public string UpdateError { get; set; } = null!;
    [Parameter] public LicenseAccountSnapshot License { get; set; } = LicenseAccountSnapshot.Empty;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private NotificationService Notifications { get; set; } = null!;
    /// <summary>
    /// Cancelled in Dispose to abort an in-flight EnsureLoadedAsync when the header leaves the
    /// page.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// RFC whose notifications were last loaded; null means none are loaded and nothing needs
    /// resetting.
    /// </summary>
    private string loadedRfc = null!;
    private string SupportRoute
    {
        get
        {
            // For a page at /facturas/lista?x=1 this yields
            // "soporte?origen=facturas%2Flista%3Fx%3D1"; on a support page it returns plain
            // "soporte" so origins never nest.
            string path = new Uri(Navigation.Uri).PathAndQuery.TrimStart('/');
            return path.StartsWith("soporte", StringComparison.OrdinalIgnoreCase) ? "soporte"
                : "soporte?origen=" + Uri.EscapeDataString(path);
        }
    }
    private string NotificationLabel => Notifications.PendingCount == 1
        ? "1 notificación pendiente"
        : $"{Notifications.PendingCount} notificaciones pendientes";

    protected override void OnInitialized() => Notifications.Changed += NotificationsChanged;

    protected override async Task OnParametersSetAsync()
    {
        if (string.IsNullOrWhiteSpace(TaxpayerRfc))
        {
            // Clear the observer state before the operator chooses another
            // taxpayer; otherwise its old badge lingers into the next context.
            if (loadedRfc is not null) Notifications.Reset();
            loadedRfc = null!;
            return;
        }
        // Comparison ignores case, so "abc" after "ABC" does not reload.
        if (string.Equals(loadedRfc, TaxpayerRfc, StringComparison.OrdinalIgnoreCase)) return;
        // Set before awaiting so a parameter pass during the load sees the RFC as handled and
        // starts no second load.
        loadedRfc = TaxpayerRfc;
        // Load failures and cancellation are swallowed, leaving the badge as the service already
        // holds it.
        try { await Notifications.EnsureLoadedAsync(lifetime.Token); }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }
    /// <summary>
    /// Changed may fire off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync; the catch keeps exceptions from escaping this async void handler.
    /// </summary>
    private async void NotificationsChanged()
    {
        try { await InvokeAsync(StateHasChanged); } catch (Exception) { }
    }
    public void Dispose() { Notifications.Changed -= NotificationsChanged; lifetime.Cancel(); lifetime.Dispose(); }
}
