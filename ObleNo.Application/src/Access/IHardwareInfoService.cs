/*
 * Abstracts asynchronous, cancellable retrieval of a desktop identity string.
 */
namespace ObleNo.Application.Access;

public interface IHardwareInfoService
{
    Task<string> GetDesktopIdentityAsync(CancellationToken cancellationToken);
}
