/*
 * Holds a settable open timeout that defaults to 100 seconds.
 */
namespace ObleNo.Application.Cfdi;

public sealed class DocumentOpenOptions
{
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
}
