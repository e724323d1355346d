/*
 * Runs the taxpayer editing workflow against the session catalog and the remote API. BeginEdit
 * opens a draft stamped with the session revision. The Attach methods fill in logo and certificate
 * data through file pickers. SaveAsync validates the draft, sends a create or an update, then
 * reloads the catalog through RefreshAsync. Access is checked again after each await, and if the
 * session revision changed while a call was pending, the operation ends as a cancellation and the
 * stale data is not applied.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ObleNo.Application.Access;
using ObleNo.Contracts;
using CalnoTia.Objetos.Licencias;

namespace ObleNo.Application.Taxpayers;

public sealed class TaxpayerService
{
    private readonly IContribuyenteApiClient api;
    private readonly IUsuarioApiClient users;
    private readonly DesktopSession session;
    private readonly ICertificateFilePickerService picker;
    private readonly ILogoFilePickerService logoPicker;

    public TaxpayerService(
        IContribuyenteApiClient api,
        IUsuarioApiClient users,
        DesktopSession session,
        ICertificateFilePickerService picker,
        ILogoFilePickerService logos)
    {
        this.api = api;
        this.users = users;
        this.session = session;
        this.picker = picker;
        this.logoPicker = logos;
    }

    /// <summary>
    /// Logo selection is allowed only for these three license type strings.
    /// </summary>
    public bool CanUseLogo => session.LicenseType is "Medio" or "Premium" or "Cloud";

    public async Task<string?> AttachLogoAsync(TaxpayerDraft draft, CancellationToken ct)
    {
        session.RequireAccess();
        if (!CanUseLogo)
        {
            throw new WorkflowException("La selección de logotipo requiere una licencia Medio, Premium o Cloud.");
        }

        var selected = await logoPicker.PickLogoAsync(ct);
        if (selected is null)
        {
            return null;
        }

        // The picker await may outlast a cancellation or a logout, so both are checked again
        // before the draft is touched.
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        draft.SetLogo(selected.Path);
        return selected.Preview;
    }

    public async Task<string?> AttachCertificateAsync(TaxpayerDraft draft, CertificateSlot slot, CancellationToken ct)
    {
        session.RequireAccess();
        var selected = await picker.PickAsync(slot, ct);
        if (selected is null)
        {
            return null;
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            session.RequireAccess();
            draft.SetCertificate(slot, selected.Content);
            return selected.FileName;
        }
        finally
        {
            // Runs even when the cancellation or access check throws, so the picked bytes are
            // wiped whether or not they reached the draft as Base64.
            CryptographicOperations.ZeroMemory(selected.Content);
        }
    }

    public async Task<TaxpayerSaveResult> SaveAsync(TaxpayerDraft draft, CancellationToken ct)
    {
        session.RequireAccess();
        // A draft opened before the catalog last changed is rejected outright and must be opened
        // again.
        if (draft.Revision != session.Revision)
        {
            throw new WorkflowException("El catálogo cambió mientras editabas. Abre nuevamente el contribuyente.");
        }

        // Id 0 marks a new record, which must still fit within the license RFC limit. For an
        // existing id the session is asked for that taxpayer, and the returned copy is not used
        // here.
        if (draft.Id == 0)
        {
            if (session.Taxpayers.Count >= session.RfcLimit)
            {
                throw new WorkflowException(
                    $"Tu licencia permite {session.RfcLimit} RFCs. Contacta a ObleNo si necesitas ampliar el límite.");
            }
        }
        else
        {
            session.CopyTaxpayer(draft.Id);
        }

        Validate(draft);
        var taxpayer = draft.Build();
        // The revision is captured just before the API call. If it differs once the reply arrives,
        // the reply is discarded as a cancellation, whatever it says.
        var revision = session.Revision;
        var reply = draft.Id == 0
            ? await api.CreateAsync(taxpayer, ct)
            : await api.UpdateAsync(taxpayer, ct);
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision)
        {
            throw new OperationCanceledException(ct);
        }

        if (reply.Exito != APISTATUS.OK)
        {
            return new TaxpayerSaveResult(
                false,
                string.IsNullOrWhiteSpace(reply.Mensaje)
                    ? "La API no pudo guardar el contribuyente."
                    : reply.Mensaje);
        }

        // The record returned by the API is merged into the session catalog before the full
        // reload.
        if (reply.Dato is not null)
        {
            session.UpdateCatalog(reply.Dato);
        }

        // If the reload fails while the token is live and the user is still signed in, the save is
        // still reported as done and the user is told not to create the record again. Cancellation
        // or lost authentication lets the exception through.
        try
        {
            await RefreshAsync(ct);
        }
        catch (Exception)
            when (!ct.IsCancellationRequested && session.IsAuthenticated)
        {
            return new TaxpayerSaveResult(
                true,
                "El contribuyente se guardó. Actualiza el catálogo para confirmar los cambios; no vuelvas a crear el registro.");
        }

        return new TaxpayerSaveResult(
            true,
            string.IsNullOrWhiteSpace(reply.Mensaje) ? "Contribuyente guardado." : reply.Mensaje);
    }

    public TaxpayerDraft BeginEdit(int id)
    {
        session.RequireAccess();
        // New drafts get the session owner id and are refused once the catalog already holds
        // RfcLimit taxpayers.
        if (id == 0)
        {
            if (session.Taxpayers.Count >= session.RfcLimit)
            {
                throw new WorkflowException(
                    $"Tu licencia permite {session.RfcLimit} RFCs. Contacta a ObleNo si necesitas ampliar el límite.");
            }

            return new TaxpayerDraft(
                new oUsuarioContribuyente { UsuarioID = session.OwnerId },
                session.Revision);
        }

        return new TaxpayerDraft(session.CopyTaxpayer(id), session.Revision);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is thrown. The RFC must be three or four
    /// letters from A–Z, Ñ or &amp;, then a yymmdd date with month 01–12 and day 01–31, then an
    /// optional three-character homoclave, optionally after a hyphen. For example, "ABC800101"
    /// passes, while a lowercase "abc800101" fails.
    /// </summary>
    public static void Validate(TaxpayerDraft draft)
    {
        if (!Regex.IsMatch(
            draft.Rfc,
            "^([A-ZÑ\\x26]{3,4}([0-9]{2})(0[1-9]|1[0-2])(0[1-9]|1[0-9]|2[0-9]|3[0-1]))((-)?([A-Z\\d]{3}))?$"))
        {
            throw new WorkflowException("Debes ingresar un RFC válido.");
        }

        if (string.IsNullOrEmpty(draft.Name))
        {
            throw new WorkflowException("Debes llenar el campo Razón social.");
        }

        if (string.IsNullOrEmpty(draft.Regime))
        {
            throw new WorkflowException("Debes elegir un régimen fiscal.");
        }

        if (string.IsNullOrEmpty(draft.Ciec))
        {
            throw new WorkflowException("Debes llenar el campo CIEC.");
        }

        if (string.IsNullOrEmpty(draft.EFirmaPassword))
        {
            throw new WorkflowException("Debes llenar la contraseña de e.firma.");
        }

        if (string.IsNullOrEmpty(draft.CsdPassword))
        {
            throw new WorkflowException("Debes llenar la contraseña de CSD.");
        }

        // Every CertificateSlot value must have content, and the message names the missing slot by
        // its enum name.
        foreach (var slot in Enum.GetValues<CertificateSlot>())
        {
            if (!draft.HasCertificate(slot))
            {
                throw new WorkflowException($"Debes agregar el archivo {slot}.");
            }
        }
    }

    public async Task RefreshAsync(CancellationToken ct)
    {
        session.RequireAccess();
        var revision = session.Revision;
        var reply = await users.ValidateDeviceAsync(
            new DeviceRequest(session.Account, session.DeviceId),
            ct);
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision)
        {
            throw new OperationCanceledException(ct);
        }

        // A zero Exito or a missing taxpayer list counts as failure. Otherwise the whole returned
        // list replaces the catalog through UpdateCatalog.
        if (reply.Exito == 0 || reply.Dato?.lstUsuarioContribuyente is null)
        {
            throw new WorkflowException("No se pudo actualizar el catálogo de tu licencia.");
        }

        session.UpdateCatalog(reply.Dato.lstUsuarioContribuyente);
    }
}
