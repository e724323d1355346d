/*
 * Declares the server calls for notifications, in two parallel groups. Plain notifications can be
 * queried and updated. Fiscal alerts can be queried, upserted and have their status updated.
 * Queries return lists of NotificationItem inside an ApiReply, and writes return an untyped reply.
 */
using ObleNo.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Notifications
{
    public interface INotificationApiClient
    {
        Task<ApiReply<List<NotificationItem>>> QueryAsync(NotificationQuery request, CancellationToken ct);
        Task<ApiReply<object>> UpdateAsync(NotificationUpdate request, CancellationToken ct);
        /// <summary>
        /// Takes the same NotificationQuery as QueryAsync but reads the fiscal alert set.
        /// </summary>
        Task<ApiReply<List<NotificationItem>>> QueryFiscalAsync(NotificationQuery request, CancellationToken ct);
        Task<ApiReply<object>> UpsertFiscalAsync(FiscalAlertUpsert request, CancellationToken ct);
        Task<ApiReply<object>> UpdateFiscalAsync(FiscalAlertStatusUpdate request, CancellationToken ct);
    }
}
