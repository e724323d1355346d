/*
 * Asks the user for a logo image and returns it as a SelectedLogo.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Taxpayers
{
    public interface ILogoFilePickerService
    {
        Task<SelectedLogo> PickLogoAsync(CancellationToken ct);
    }
}
