/*
 * Both pickers go through one helper that invokes an open dialog on the injected dispatcher and
 * returns the chosen path. The caller then reads the whole file itself: a certificate comes back
 * as its bare file name plus its bytes, and a logo as its full path plus a base64 data URL.
 */
using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;
using ObleNo.Application.Taxpayers;

namespace ObleNo.Desktop;

/// <summary>
/// Open dialogs for the e.firma and CSD files and for a taxpayer's logo, shown on the UI
/// dispatcher. Null when the dialog is cancelled.
/// </summary>
public sealed class WindowsCertificateFilePickerService(Dispatcher dispatcher) : ICertificateFilePickerService, ILogoFilePickerService
{
    public async Task<SelectedCertificate> PickAsync(CertificateSlot slot, CancellationToken ct)
    {
        // Any slot other than the three named ones gets the CSD certificate title and filter from
        // the default arm.
        var (title, filter) = slot switch
        {
            CertificateSlot.EFirmaKey => ("Seleccione la llave privada de la e.firma", "Llave privada (*.key)|*.key"),
            CertificateSlot.EFirmaCer => ("Seleccione el certificado de la e.firma", "Certificado (*.cer)|*.cer"),
            CertificateSlot.CsdKey => ("Seleccione la llave privada del CSD", "Llave privada (*.key)|*.key"),
            _ => ("Seleccione el certificado del CSD", "Certificado (*.cer)|*.cer")
        };
        var path = await PickFileAsync(title, filter, ct);
        // Only the file name is kept, not its folder, unlike the logo, which keeps the full path.
        return path is null ? null : new SelectedCertificate(Path.GetFileName(path), await File.ReadAllBytesAsync(path, ct));
    }

    public async Task<SelectedLogo> PickLogoAsync(CancellationToken ct)
    {
        var path = await PickFileAsync("Seleccione el logotipo", "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", ct);
        if (path is null) return null;
        // Only a .png extension, in any letter case, gives image/png; every other extension is
        // labelled image/jpeg, so logo.JPG becomes data:image/jpeg;base64,...
        var type = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
        return new SelectedLogo(path, $"data:{type};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(path, ct))}");
    }

    /// <summary>
    /// The token only aborts the call while it is still queued on the dispatcher; it does not close
    /// a dialog that is already open.
    /// </summary>
    private Task<string?> PickFileAsync(string title, string filter, CancellationToken ct) => dispatcher.InvokeAsync(() =>
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }, DispatcherPriority.Normal, ct).Task;
}
