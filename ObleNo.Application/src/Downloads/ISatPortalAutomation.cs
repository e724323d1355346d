/*
 * Controls an authenticated portal session that is disposed asynchronously. StartAsync and
 * RefreshCaptchaAsync return captcha image bytes. Either login method returns a string and
 * establishes the state read through IsAuthenticated and AuthenticatedRfc. Searches and
 * ReadXmlAsync then run against that session, and ResetAsync clears it without disposing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Downloads
{
    public interface ISatPortalAutomation : IAsyncDisposable
    {
        bool IsAuthenticated { get; }
        string AuthenticatedRfc { get; }
        /// <summary>
        /// When loadCaptcha is false, the returned byte array may carry no captcha for the caller
        /// to show.
        /// </summary>
        Task<byte[]> StartAsync(string account, string rfc, bool loadCaptcha, CancellationToken ct);
        Task<byte[]> RefreshCaptchaAsync(CancellationToken ct);
        Task<string> LoginWithPasswordAsync(string rfc, string password, string captcha, CancellationToken ct);
        Task<string> LoginWithCertificateAsync(string rfc, byte[] certificate, byte[] privateKey, string password, CancellationToken ct);
        Task<SatPortalSearchResult> SearchInvoicesByUuidAsync(
            string direction,
            IReadOnlyList<string> uuids,
            IProgress<SatDownloadProgress> progress,
            CancellationToken ct);
        /// <summary>
        /// The selector is called back during the search so the caller decides which retention
        /// documents are pending.
        /// </summary>
        Task<SatPortalSearchResult> SearchAsync(SatDownloadFilter filter, IProgress<SatDownloadProgress> progress, SatRetentionPendingSelector selectRetentionPending, CancellationToken ct);
        Task<byte[]> ReadXmlAsync(SatPortalDocument document, CancellationToken ct);
        Task ResetAsync(CancellationToken ct);
    }

    /// <summary>
    /// Receives the found documents and returns a read-only set of keys; the automation only tests
    /// membership in it, so duplicates collapse.
    /// </summary>
    public delegate Task<IReadOnlySet<string>> SatRetentionPendingSelector(IReadOnlyList<SatPortalDocument> documents, CancellationToken ct);
}
