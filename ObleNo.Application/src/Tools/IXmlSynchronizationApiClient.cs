/*
 * Fetches pending XML batches for an RFC, MAC and portal, then sends a batch back to download its
 * content for the same portal.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Tools
{
    public interface IXmlSynchronizationApiClient
    {
        Task<XmlDownloadBatch> PendingAsync(string rfc, string mac, string portal, CancellationToken ct);
        Task<XmlDownloadBatch> DownloadAsync(string portal, XmlDownloadBatch request, CancellationToken ct);
    }
}
