/*
 * Sends an oUsuarioContribuyente to the Licencias endpoints, creating it with POST or updating it
 * with PUT, and receives the list of oUsuarioContribuyente items that the server returns.
 */
using System.Collections.Generic;
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Taxpayers;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class ContribuyenteApiClient : IContribuyenteApiClient
    {
        private readonly IconApiTransport _transport;

        public ContribuyenteApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        public Task<ApiReply<List<oUsuarioContribuyente>>> CreateAsync(oUsuarioContribuyente item, CancellationToken ct)
        {
            return _transport.SendAsync<oUsuarioContribuyente, ApiReply<List<oUsuarioContribuyente>>>(HttpMethod.Post, "Licencias/CrearContribuyentePost", item, ct);
        }

        /// <summary>
        /// Uses PUT where CreateAsync uses POST and goes to a different path, but both calls expect
        /// the same list reply.
        /// </summary>
        public Task<ApiReply<List<oUsuarioContribuyente>>> UpdateAsync(oUsuarioContribuyente item, CancellationToken ct)
        {
            return _transport.SendAsync<oUsuarioContribuyente, ApiReply<List<oUsuarioContribuyente>>>(HttpMethod.Put, "Licencias/ActualizarContribuyentePut", item, ct);
        }
    }
}
