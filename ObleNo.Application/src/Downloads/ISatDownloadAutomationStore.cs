/*
 * Persists a download configuration keyed by machine, taxpayer RFC and taxpayer id; LoadAsync may
 * yield null when no configuration exists, so callers must create one before SaveAsync.
 */
using CalnoTia.Objetos.Licencias;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Downloads
{
    public interface ISatDownloadAutomationStore
    {
        Task<oUsuarioContribuyenteDescargaSAT?> LoadAsync(string machineId, string taxpayerRfc, int taxpayerId, CancellationToken ct);
        Task SaveAsync(oUsuarioContribuyenteDescargaSAT configuration, CancellationToken ct);
    }
}
