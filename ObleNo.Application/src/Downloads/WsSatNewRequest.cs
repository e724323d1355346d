/*
 * Immutable positional record holding the filters for a new download request.
 */
namespace ObleNo.Application.Downloads;

/// <summary>
/// Unset From and To stay DateTime.MinValue, and unset times stay TimeSpan.Zero.
/// </summary>
public sealed record WsSatNewRequest(
    string Direction = "Emitidos",
    DateTime From = default,
    TimeSpan FromTime = default,
    DateTime To = default,
    TimeSpan ToTime = default,
    string CounterpartyRfc = "",
    string VoucherType = "Todos",
    string VoucherStatus = "Todos",
    string QueryType = "CFDI");
