/*
 * Immutable positional request records, each carrying a device Mac plus its query keys. Records
 * compare by value.
 */
namespace ObleNo.Contracts;
public sealed record DeviceRequest(string UsuarioInstacnia, string Mac);
public sealed record UuidRequest(string Mac, string RfcContribuyente, string UUID);
/// <summary>
/// No ordering between FechaInicio and FechaFin is enforced here.
/// </summary>
public sealed record CfdiHistoryRequest(
    string Mac,
    string RfcContribuyente,
    string RfcContraparte,
    DateTime FechaInicio,
    DateTime FechaFin);
public sealed record CfdiStatusParametersRequest(string Mac,string RfcContribuyente);

/// <summary>
/// Periodo is optional and becomes zero when the caller omits it.
/// </summary>
public sealed record CfdiStatusRequest(string Mac, string RfcContribuyente, int Ejercicio,string Estatus, string EstatusProcesoCancelacion, int Periodo = 0);
