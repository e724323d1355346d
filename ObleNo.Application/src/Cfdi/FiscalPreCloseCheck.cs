namespace ObleNo.Application.Cfdi;

/// <summary>
/// One control of the fiscal pre-close checklist with the documents that support its finding.
/// </summary>
public sealed record FiscalPreCloseCheck(
    string Id,
    string Section,
    string Title,
    string Description,
    FiscalPreCloseStatus Status,
    int FindingCount,
    decimal Amount,
    IReadOnlyList<FiscalPreCloseEvidence> Evidence,
    string Message);

/// <summary>
/// A document behind a pre-close finding; Source keeps the API row it came from.
/// </summary>
public sealed record FiscalPreCloseEvidence(
    string Uuid,
    string Direction,
    string Effect,
    string Rfc,
    string Name,
    decimal Amount,
    string Detail,
    object Source);
