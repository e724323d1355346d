/*
 * Immutable records for SAT automation state: a current snapshot with progress, plus timestamped
 * history entries.
 */
namespace ObleNo.Application.Downloads;

public sealed record SatAutomationHistory(
    DateTime Timestamp,
    string Status,
    string Message,
    int Found,
    int Uploaded);

/// <summary>
/// NextRun is nullable, so a snapshot can carry no scheduled run.
/// </summary>
public sealed record SatAutomationSnapshot(
    string Status,
    string Message,
    bool IsRunning,
    DateTime? NextRun,
    SatDownloadProgress Progress,
    IReadOnlyList<SatAutomationHistory> History);
