/*
 * Declares the server calls for the portal download flow. Two calls filter duplicates from a
 * request and return the remaining portal documents, one uploads a single XML tagged with
 * identifying strings, and one triggers processing.
 */
using ObleNo.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Downloads
{
    public interface ISatDownloadApiClient
    {
        /// <summary>
        /// Returns an ApiReply wrapping a list, so callers must check the reply before reading the
        /// documents it carries.
        /// </summary>
        Task<ApiReply<List<SatPortalDocument>>> RemoveDuplicatesAsync(SatDuplicateRequest request, CancellationToken ct);
        Task<ApiReply<List<SatPortalDocument>>> RemoveRetentionDuplicatesAsync(SatDuplicateRequest request, CancellationToken ct);
        Task UploadAsync(string uuid, string rfc, string direction, string portal, byte[] xml, CancellationToken ct);
        Task<ApiReply<object>> ProcessAsync(SatProcessRequest request, CancellationToken ct);
    }
}
