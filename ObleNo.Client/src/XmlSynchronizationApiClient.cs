/*
 * Fetches pending XML batches with GetAsync, passing RfcContribuyente, MAC and Portal values, and
 * posts a batch to a download route chosen by portal.
 */
using System.Net.Http;
using ObleNo.Application.Tools;

namespace ObleNo.Client;

public sealed class XmlSynchronizationApiClient(IconApiTransport transport) : IXmlSynchronizationApiClient
{
    public Task<XmlDownloadBatch> PendingAsync(string rfc, string mac, string portal, CancellationToken ct)
        => transport.GetAsync<XmlDownloadBatch>("DownloadXml/DownloadXmlFilePendingM", new Dictionary<string, string> {
            ["RfcContribuyente"] = rfc, ["MAC"] = mac, ["Portal"] = portal }, ct);

    /// <summary>
    /// Only the exact portal "Facturas" selects "DownloadXml/DownloadXml"; any other value, null
    /// included, goes to "DownloadXml/DownloadXmlRP".
    /// </summary>
    public Task<XmlDownloadBatch> DownloadAsync(string portal, XmlDownloadBatch request, CancellationToken ct)
        => transport.SendAsync<XmlDownloadBatch, XmlDownloadBatch>(HttpMethod.Post, portal == "Facturas" ? "DownloadXml/DownloadXml" : "DownloadXml/DownloadXmlRP", request, ct);
}
