/*
 * Publishes a fiscal alert for the selected taxpayer through the notification API and, only after
 * an OK status, reloads the local notification list. A missing taxpayer, non-OK status or any
 * failure yields false; cancellation is rethrown instead.
 */
using ObleNo.Application.Access;
using System.Text.Json;
using ObleNo.Contracts;

namespace ObleNo.Application.Notifications;

/// <summary>Publica avisos fiscales no críticos. La persistencia, la procedencia y la deduplicación pertenecen al servidor.</summary>
public sealed class OperationalAlertPublisher(INotificationApiClient api, DesktopSession session, NotificationService notifications)
{
    public async Task<bool> TryPublishAsync(string type, string severity, string module,
        string title, string message, string route, string deduplicationKey, object context, CancellationToken ct)
    {
        // A null context is sent as an empty JSON object.
        try { session.RequireAccess(); var rfc = session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente."); if ((await api.UpsertFiscalAsync(new(session.DeviceId, rfc, type, severity, module, title, message, route, JsonSerializer.Serialize(context ?? new { }), deduplicationKey), ct)).Exito != APISTATUS.OK) return false; await notifications.LoadAsync(ct); return true; }
        catch (OperationCanceledException) { throw; } catch { return false; }
    }
}
