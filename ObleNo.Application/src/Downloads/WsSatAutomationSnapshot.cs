/*
 * Records that report automation state: status, next generation and tracking times, progress as
 * Current of Total, and a history of timestamped actions.
 */
namespace ObleNo.Application.Downloads;

public sealed record WsSatAutomationSnapshot(
    string Status,
    string Message,
    bool IsRunning,
    DateTime? NextGeneration,
    DateTime? NextTracking,
    int Current,
    int Total,
    IReadOnlyList<WsSatAutomationHistory> History);

public sealed record WsSatAutomationHistory(
    DateTime Timestamp,
    string Action,
    string Message,
    int Processed);
