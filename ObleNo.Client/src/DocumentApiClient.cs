/*
 * Posts a DocumentRequest to DownloadXml/DownloadFile and returns the transport's result as a
 * DocumentReply.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;

namespace ObleNo.Client
{
    public sealed class DocumentApiClient : IDocumentApiClient
    {
        private readonly IconApiTransport _transport;

        public DocumentApiClient(IconApiTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// The reply type is DocumentReply itself rather than an ApiReply wrapper, unlike the other
        /// calls in these clients.
        /// </summary>
        public Task<DocumentReply> DownloadAsync(DocumentRequest request, CancellationToken ct)
        {
            return _transport.SendAsync<DocumentRequest, DocumentReply>(HttpMethod.Post, "DownloadXml/DownloadFile", request, ct);
        }
    }
}
