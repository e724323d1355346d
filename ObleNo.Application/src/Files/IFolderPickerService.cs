/*
 * Asks the user for one folder and returns its path as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Files
{
    public interface IFolderPickerService
    {
        Task<string> PickAsync(CancellationToken cancellationToken = default);
    }
}
