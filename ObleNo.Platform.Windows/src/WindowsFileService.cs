/*
 * Gives the file tools a file's full path, name and length, plus an asynchronous shared-read
 * stream; both methods complete synchronously and ignore the token.
 */
using ObleNo.Application.Files;
using ObleNo.Contracts;

namespace ObleNo.Platform.Windows;

/// <summary>Reads local files for the XML and metadata tools.</summary>
public sealed class WindowsFileService : IFileService
{
    public Task<LocalFile> GetInfoAsync(string path, CancellationToken cancellationToken = default)
    {
        var file = new FileInfo(path);
        return Task.FromResult(new LocalFile(file.FullName, file.Name, file.Length));
    }

    /// <summary>
    /// The caller owns the stream and must dispose it; other readers can still open the file in the
    /// meantime.
    /// </summary>
    public Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default) =>
        Task.FromResult<Stream>(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true));
}
