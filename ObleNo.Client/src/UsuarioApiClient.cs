/*
 * Licensing and session client. Every public call goes through the private Send, which prefixes
 * "Licencias/" and expects an ApiReply of oInstancia whatever the payload. Device validation, user
 * validation and session end send a DeviceRequest by POST. Password recovery, password update and
 * activation send an oInstancia by PUT, and demo creation POSTs an oInstancia.
 */
using System.Net.Http;
using ObleNo.Application.Access;
using ObleNo.Contracts;
using CalnoTia.Objetos.Licencias;

namespace ObleNo.Client;

public sealed class UsuarioApiClient(IconApiTransport transport) : IUsuarioApiClient {
    public Task<ApiReply<oInstancia>> ValidateDeviceAsync(DeviceRequest request, CancellationToken ct) => Send(HttpMethod.Post, "ValidarMACInstanciaPost", request, ct);
    public Task<ApiReply<oInstancia>> ValidateUserAsync(DeviceRequest request, CancellationToken ct) => Send(HttpMethod.Post, "ValidarUsuarioInstanciaPost", request, ct);
    public Task<ApiReply<oInstancia>> EndSessionAsync(DeviceRequest request, CancellationToken ct) => Send(HttpMethod.Post, "LicenciaSesionFin", request, ct);
    public Task<ApiReply<oInstancia>> RequestRecoveryAsync(oInstancia request, CancellationToken ct) => Send(HttpMethod.Put, "RecuperacionPassTokenPut", request, ct);
    public Task<ApiReply<oInstancia>> UpdatePasswordAsync(oInstancia request, CancellationToken ct) => Send(HttpMethod.Put, "ActualizarPassPut", request, ct);
    public Task<ApiReply<oInstancia>> ActivateAsync(oInstancia request, CancellationToken ct) => Send(HttpMethod.Put, "ActualizarUsuarioPut", request, ct);
    public Task<ApiReply<oInstancia>> CreateDemoAsync(oInstancia request, CancellationToken ct) => Send(HttpMethod.Post, "CreateDemoPost", request, ct);
    /// <summary>
    /// Generic over the payload so DeviceRequest and oInstancia calls share one path; for example
    /// "ActualizarPassPut" becomes "Licencias/ActualizarPassPut".
    /// </summary>
    private Task<ApiReply<oInstancia>> Send<T>(HttpMethod method, string path, T payload, CancellationToken ct) => transport.SendAsync<T, ApiReply<oInstancia>>(method, "Licencias/" + path, payload, ct);
}
