/*
 * Wraps five POST endpoints of the notifications controller, covering general notifications and
 * fiscal alerts. Every call goes through the shared transport, which serializes the request as
 * JSON and maps failures.
 */
using ObleNo.Application.Notifications;
using ObleNo.Contracts;

namespace ObleNo.Client;

public sealed class NotificationApiClient(IconApiTransport transport) : INotificationApiClient
{
    /// <summary>
    /// QueryAsync and QueryFiscalAsync take the same query type and return the same item list; only
    /// the endpoint differs, so the method chosen decides which set is read.
    /// </summary>
    public Task<ApiReply<List<NotificationItem>>> QueryAsync(NotificationQuery request, CancellationToken ct) => transport.SendAsync<NotificationQuery, ApiReply<List<NotificationItem>>>(HttpMethod.Post, "Notificaciones/NotificacionesR", request, ct);
    public Task<ApiReply<object>> UpdateAsync(NotificationUpdate request, CancellationToken ct) => transport.SendAsync<NotificationUpdate, ApiReply<object>>(HttpMethod.Post, "Notificaciones/NotificacionesU", request, ct);
    public Task<ApiReply<List<NotificationItem>>> QueryFiscalAsync(NotificationQuery request, CancellationToken ct) => transport.SendAsync<NotificationQuery, ApiReply<List<NotificationItem>>>(HttpMethod.Post, "Notificaciones/AlertasFiscalesR", request, ct);
    /// <summary>
    /// The upsert and both update replies are deserialized as object and carry no typed data.
    /// </summary>
    public Task<ApiReply<object>> UpsertFiscalAsync(FiscalAlertUpsert request, CancellationToken ct) => transport.SendAsync<FiscalAlertUpsert, ApiReply<object>>(HttpMethod.Post, "Notificaciones/AlertasFiscalesC", request, ct);
    public Task<ApiReply<object>> UpdateFiscalAsync(FiscalAlertStatusUpdate request, CancellationToken ct) => transport.SendAsync<FiscalAlertStatusUpdate, ApiReply<object>>(HttpMethod.Post, "Notificaciones/AlertasFiscalesU", request, ct);
}
