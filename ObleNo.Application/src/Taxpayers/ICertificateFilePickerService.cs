/*
 * Picks a certificate or key file for one of four slots, covering key and certificate files of two
 * credential types, and returns a SelectedCertificate.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObleNo.Application.Taxpayers
{
    public enum CertificateSlot
    {
        EFirmaKey,
        EFirmaCer,
        CsdKey,
        CsdCer
    }
    public interface ICertificateFilePickerService
    {
        Task<SelectedCertificate> PickAsync(CertificateSlot slot, CancellationToken ct);
    }
}
