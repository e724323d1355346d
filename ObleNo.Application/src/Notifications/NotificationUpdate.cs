/*
 * Request shape for setting a regular notification's status.
 */
namespace ObleNo.Application.Notifications;

public sealed record NotificationUpdate(
    string? Mac,
    long ID,
    string? Titulo,
    string? Mensaje,
    string? Fecha,
    string Estatus,
    string RfcContribuyente);
