/*
 * Immutable records describe the portal download flow: credentials going in, a login outcome,
 * query filters and date ranges, progress reports and per-item issues, plus an exception for an
 * expired session.
 */
namespace ObleNo.Application.Downloads;

public sealed record SatPortalCredentials(
    string Account,
    string Rfc,
    string Ciec,
    byte[] Certificate,
    byte[] PrivateKey,
    string EFirmaPassword);

/// <summary>
/// Captcha defaults to null, so a result can be built without challenge bytes.
/// </summary>
public sealed record SatPortalLoginResult(
    bool Authenticated,
    string Message,
    byte[]? Captcha = null);

public sealed class SatSessionExpiredException(string message) : Exception(message);

public sealed record SatDownloadFilter(
    string Portal,
    string Direction,
    DateTime From,
    DateTime To,
    string? Rfc,
    string? ThirdPartyRfc,
    string? Complement,
    string? Status,
    string? VoucherType,
    IReadOnlyList<string>? Uuids = null);

public sealed record SatPortalQueryRange(DateTime From, DateTime To, bool WholeMonth);

/// <summary>
/// Current and Total default to zero for stages that report no count.
/// </summary>
public sealed record SatDownloadProgress(
    string Stage,
    string Message,
    int Current = 0,
    int Total = 0,
    string Context = "");

public sealed record SatDownloadIssue(string Uuid, string Status, string Reason);
