/*
 * Declares the user API calls: device and user validation, ending a session, recovery, password
 * update, activation and demo creation. The first three take a DeviceRequest and the rest take an
 * oInstancia. Every call returns an oInstancia wrapped in ApiReply.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.Licencias;

namespace ObleNo.Application.Access;

public interface IUsuarioApiClient
{
    Task<ApiReply<oInstancia>> ValidateDeviceAsync(DeviceRequest request, CancellationToken ct);
    Task<ApiReply<oInstancia>> ValidateUserAsync(DeviceRequest request, CancellationToken ct);
    Task<ApiReply<oInstancia>> EndSessionAsync(DeviceRequest request, CancellationToken ct);
    Task<ApiReply<oInstancia>> RequestRecoveryAsync(oInstancia request, CancellationToken ct);
    Task<ApiReply<oInstancia>> UpdatePasswordAsync(oInstancia request, CancellationToken ct);
    Task<ApiReply<oInstancia>> ActivateAsync(oInstancia request, CancellationToken ct);
    Task<ApiReply<oInstancia>> CreateDemoAsync(oInstancia request, CancellationToken ct);
}
