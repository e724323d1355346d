/*
 * Creates or updates a taxpayer record on the server. Both calls return an ApiReply wrapping a
 * list of records, so callers take the refreshed data from the reply rather than from the object
 * they sent.
 */
using CalnoTia.Objetos.Licencias;
using ObleNo.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Taxpayers
{
    public interface IContribuyenteApiClient
    {
        Task<ApiReply<List<oUsuarioContribuyente>>> CreateAsync(oUsuarioContribuyente item, CancellationToken ct);
        Task<ApiReply<List<oUsuarioContribuyente>>> UpdateAsync(oUsuarioContribuyente item, CancellationToken ct);
    }
}
