/*
 * Immutable record reporting a pending XML recovery run's counts, issues and summary message.
 */
namespace ObleNo.Application.Downloads;

public sealed record PendingXmlRecoveryResult(
    int Requested,
    int Found,
    int Uploaded,
    int Remaining,
    IReadOnlyList<SatDownloadIssue> Issues,
    string Message);
