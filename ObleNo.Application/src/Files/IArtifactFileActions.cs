/*
 * Hands a file path to the host either to open it externally or to reveal its location.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Files
{
    public interface IArtifactFileActions
    {
        Task OpenExternalAsync(string path, CancellationToken ct);
        Task RevealAsync(string path, CancellationToken ct);
    }
}
