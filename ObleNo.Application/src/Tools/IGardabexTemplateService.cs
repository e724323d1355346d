/*
 * Downloads the reconciliation template and returns a string, presumably a local path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Tools
{
    public interface IGardabexTemplateService
    {
        Task<string> DownloadAsync(CancellationToken ct);
    }
}
