/*
 * Asks the user for one file described by a FilePickerRequest and returns its path as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Files
{
    public interface IFilePickerService
    {
        Task<string> PickAsync(FilePickerRequest request, CancellationToken cancellationToken = default);
    }
}
