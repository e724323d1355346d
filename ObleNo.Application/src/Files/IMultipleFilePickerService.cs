/*
 * Lets the user choose several files with the same request type as the single picker, returning a
 * read-only list of paths.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Files
{
    public interface IMultipleFilePickerService
    {
        Task<IReadOnlyList<string>> PickManyAsync(FilePickerRequest request, CancellationToken cancellationToken = default);
    }
}
