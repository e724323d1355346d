/*
 * Uploads a metadata request to the server and returns an untyped ApiReply to check.
 */
using ObleNo.Contracts;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Tools
{
    public interface ISatMetadataApiClient
    {
        Task<ApiReply<object>> UploadAsync(SatMetadataUploadRequest request, CancellationToken ct);
    }
}
