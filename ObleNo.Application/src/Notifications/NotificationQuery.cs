/*
 * Query shape asking for notifications for one device and taxpayer RFC.
 */
namespace ObleNo.Application.Notifications;

public sealed record NotificationQuery(
    string? Mac,
    string RfcContribuyente);
