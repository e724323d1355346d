/*
 * Loads and saves the web-service download configuration for one machine and taxpayer; a null load
 * result means nothing is stored yet.
 */
using CalnoTia.Objetos.Licencias;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Downloads
{
    public interface IWsSatAutomationStore
    {
        Task<oUsuarioContribuyenteDescargaWsSAT?> LoadAsync(string machineId, string taxpayerRfc, int taxpayerId, CancellationToken ct);
        Task SaveAsync(oUsuarioContribuyenteDescargaWsSAT configuration, CancellationToken ct);
    }
}
