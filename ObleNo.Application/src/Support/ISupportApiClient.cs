/*
 * Sends a SupportMailRequest to the server and returns an untyped ApiReply the caller checks for
 * success.
 */
using ObleNo.Contracts;
using ObleNo.Contracts.Support;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Support
{
    public interface ISupportApiClient
    {
        Task<ApiReply<object>> SendAsync(SupportMailRequest request, CancellationToken ct);
    }
}
