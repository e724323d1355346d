/*
 * Request shapes for creating or updating a fiscal alert and for changing its status, each scoped
 * to a device and taxpayer RFC.
 */
namespace ObleNo.Application.Notifications;

public sealed record FiscalAlertUpsert(
    string? Mac,
    string RfcContribuyente,
    string Tipo,
    string Severidad,
    string Modulo,
    string Titulo,
    string Mensaje,
    string? Ruta,
    string ContextoJson,
    string ClaveDeduplicacion);

public sealed record FiscalAlertStatusUpdate(
    string? Mac,
    string RfcContribuyente,
    long ID,
    string Estatus);
