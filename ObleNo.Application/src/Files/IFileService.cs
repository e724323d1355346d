/*
 * Reads local files by path: GetInfoAsync returns LocalFile metadata, and OpenReadAsync returns a
 * Stream the caller must dispose.
 */
using ObleNo.Contracts;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Files
{
    public interface IFileService
    {
        Task<LocalFile> GetInfoAsync(string path, CancellationToken cancellationToken = default);
        Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default);
    }
}
