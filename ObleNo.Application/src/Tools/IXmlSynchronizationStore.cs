/*
 * Compares downloaded rows with local storage for a portal: MissingAsync returns the rows not yet
 * held, and StoreAsync saves rows with their zip bytes and returns a count.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Tools
{
    public interface IXmlSynchronizationStore
    {
        Task<IReadOnlyList<XmlDownloadItem>> MissingAsync(string portal, IReadOnlyList<XmlDownloadItem> rows, CancellationToken ct);
        Task<int> StoreAsync(string portal, IReadOnlyList<XmlDownloadItem> rows, byte[] zip, CancellationToken ct);
    }
}
