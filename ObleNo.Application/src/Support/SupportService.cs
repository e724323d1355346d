/*
 * Builds and sends support requests through ISupportApiClient, either from a signed-in session or
 * from the access screen with a separate context. Both paths validate the input first, compose a
 * plain-text comment from titled sections, convert attachments to base64 with a detected content
 * type, and await the API. A non-OK status raises WorkflowException, and a blank server message is
 * replaced by a default confirmation. The session path also requires access before sending and
 * discards the reply if the session logged out or changed revision while the call was in flight.
 */
using System.Globalization;
using System.Text;
using ObleNo.Application.Access;
using ObleNo.Contracts;
using ObleNo.Contracts.Support;

namespace ObleNo.Application.Support;

public sealed class SupportService
{
    /// <summary>
    /// Both fields are set once in the constructor. The session supplies the device id, the
    /// revision and the technical details written into the comment.
    /// </summary>
    private ISupportApiClient api;
    private DesktopSession session;

    public SupportService(ISupportApiClient api, DesktopSession session)
    {
        this.api = api;
        this.session = session;
    }

    public async Task<SupportSubmissionResult> SendAsync(
        SupportSubmissionInput input,
        CancellationToken ct)
    {
        // Access is checked before validation, so a session without access fails even when the
        // input is also invalid.
        session.RequireAccess();
        Validate(input);

        // The revision is captured before the await and compared afterwards to detect a session
        // change during the request.
        var revision = session.Revision;
        var request = new SupportMailRequest
        {
            Mac = session.DeviceId,
            Solicitud = input.Category.Trim(),
            Comentario = BuildComment(input),
            Adjuntos = input.Attachments.Select(ToContract).ToList()
        };

        var result = await api.SendAsync(request, ct);
        ct.ThrowIfCancellationRequested();

        // If the user signed out or the session changed meanwhile, the reply belongs to a stale
        // session. It is therefore surfaced as a cancellation rather than as success or failure.
        if (!session.IsAuthenticated || session.Revision != revision)
        {
            throw new OperationCanceledException(ct);
        }

        if (result.Exito != APISTATUS.OK)
        {
            throw new WorkflowException("No fue posible enviar la solicitud de soporte. Intenta nuevamente.");
        }

        var message = string.IsNullOrWhiteSpace(result.Mensaje)
            ? "Solicitud enviada. El equipo de soporte dará seguimiento a la información proporcionada."
            : result.Mensaje.Trim();

        return new SupportSubmissionResult(message);
    }

    public async Task<SupportSubmissionResult> SendFromAccessAsync(
        SupportSubmissionInput input,
        AccessSupportContext context,
        CancellationToken ct)
    {
        // There is no session access check on this path; the device id comes from the context and
        // must not be blank.
        Validate(input);

        if (string.IsNullOrWhiteSpace(context.DeviceId))
        {
            throw new WorkflowException("Espera a que ObleNo termine de identificar este equipo.");
        }

        var request = new SupportMailRequest
        {
            Mac = context.DeviceId,
            Solicitud = input.Category.Trim(),
            Comentario = BuildAccessComment(input, context),
            Adjuntos = input.Attachments.Select(ToContract).ToList()
        };

        var result = await api.SendAsync(request, ct);
        ct.ThrowIfCancellationRequested();

        if (result.Exito != APISTATUS.OK)
        {
            throw new WorkflowException("No fue posible enviar la solicitud de soporte. Intenta nuevamente.");
        }

        var message = string.IsNullOrWhiteSpace(result.Mensaje)
            ? "Solicitud enviada. El equipo de soporte dará seguimiento a la información proporcionada."
            : result.Mensaje.Trim();

        return new SupportSubmissionResult(message);
    }

    private static void Validate(SupportSubmissionInput input)
    {
        // The untrimmed category is compared here, while the request later sends the trimmed
        // value.
        if (!SupportOptions.Categories.Contains(input.Category, StringComparer.OrdinalIgnoreCase))
        {
            throw new WorkflowException("Selecciona un tipo de solicitud válido.");
        }

        // Length is counted after trimming: "   hola   " has 4 characters and is rejected.
        if (input.Comments.Trim().Length < 10)
        {
            throw new WorkflowException("Describe tu solicitud con al menos 10 caracteres.");
        }

        if (input.Attachments.Count > SupportAttachmentPolicy.MaximumFiles)
        {
            throw new WorkflowException("Puedes adjuntar como máximo 3 imágenes.");
        }

        // Each length is widened to long before summing. Three files of exactly 2 MB total 6 MB
        // and pass, because only totals above the cap fail.
        var totalBytes = input.Attachments.Sum(static x => (long)x.Content.Length);
        if (totalBytes > SupportAttachmentPolicy.MaximumTotalBytes)
        {
            throw new WorkflowException("Las evidencias exceden el tamaño máximo permitido.");
        }

        // Per-file checks run only after the count and total checks pass, and the message from the
        // first failing attachment is thrown.
        foreach (var attachment in input.Attachments)
        {
            if (!SupportAttachmentPolicy.TryValidate(attachment, out var error))
            {
                throw new WorkflowException(error);
            }
        }
    }

    private string BuildComment(SupportSubmissionInput input)
    {
        var text = new StringBuilder();
        // The comment always opens with the comments section; the optional sections follow only
        // when they contain text.
        text.AppendLine("COMENTARIOS").AppendLine(input.Comments.Trim());

        AppendSection(text, "MÓDULO RELACIONADO", input.Module);
        AppendSection(text, "PASOS PARA REPRODUCIR", input.Steps);
        AppendSection(text, "RESULTADO ESPERADO", input.ExpectedResult);
        AppendSection(text, "RESULTADO OBTENIDO", input.ActualResult);

        // The technical details come from the session, not from the input. The taxpayer line needs
        // both the opt-in flag and a selected taxpayer.
        if (input.IncludeTechnicalInformation)
        {
            var license = session.LicenseDetails;
            text.AppendLine().AppendLine("INFORMACIÓN TÉCNICA");
            text.AppendLine($"Usuario instancia: {session.Account}");
            text.AppendLine($"Tipo de licencia: {session.LicenseType}");
            text.AppendLine($"Versión instalada: {FormatVersion(session.InstalledVersion)}");
            text.AppendLine($"Versión disponible: {FormatVersion(session.AvailableVersion)}");
            // An unset ValidUntil prints "No disponible". Invariant culture fixes the
            // day/month/year order regardless of machine settings.
            text.AppendLine($"Vigencia: {(license.ValidUntil == default ? "No disponible" : license.ValidUntil.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))}");
            text.AppendLine($"Fecha del reporte: {DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}");

            if (input.IncludeTaxpayer && session.SelectedTaxpayer is { } taxpayer)
            {
                text.AppendLine($"Contribuyente: {taxpayer.Name} · {taxpayer.Rfc}");
            }
        }

        // Trim removes the trailing newline left by the last AppendLine.
        return text.ToString().Trim();
    }

    private static string BuildAccessComment(
        SupportSubmissionInput input,
        AccessSupportContext context)
    {
        var text = new StringBuilder();
        text.AppendLine("SOLICITUD DESDE ACCESO");
        text.AppendLine().AppendLine("COMENTARIOS").AppendLine(input.Comments.Trim());

        // The module is always "Acceso" here; input.Module is ignored.
        AppendSection(text, "MÓDULO RELACIONADO", "Acceso");
        AppendSection(text, "PASOS PARA REPRODUCIR", input.Steps);
        AppendSection(text, "RESULTADO ESPERADO", input.ExpectedResult);
        AppendSection(text, "RESULTADO OBTENIDO", input.ActualResult);

        if (input.IncludeTechnicalInformation)
        {
            text.AppendLine().AppendLine("INFORMACIÓN DE LICENCIA");
            text.AppendLine($"Usuario instancia: {Value(context.Account)}");
            text.AppendLine($"Nombre: {Value(context.UserName)}");
            text.AppendLine($"Correo registrado: {Value(context.Email)}");
            text.AppendLine($"Tipo de licencia: {Value(context.LicenseType)}");
            // StatusId is printed as-is, with no "No disponible" fallback.
            text.AppendLine($"Estatus: {context.StatusId}");
            text.AppendLine($"Vigencia: {(context.ValidUntil == default ? "No disponible" : context.ValidUntil.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))}");
            // Reason becomes its own titled section and is skipped when blank.
            AppendSection(text, "MOTIVO DETECTADO", context.Reason);
            text.AppendLine($"Fecha del reporte: {DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}");
        }

        return text.ToString().Trim();
    }

    /// <summary>
    /// Each section is preceded by a blank line. Null or whitespace values add nothing, so an empty
    /// optional field leaves no heading behind.
    /// </summary>
    private static void AppendSection(StringBuilder text, string title, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            text.AppendLine()
                .AppendLine(title)
                .AppendLine(value.Trim());
        }
    }

    private static string Value(string value) =>
        string.IsNullOrWhiteSpace(value) ? "No disponible" : value.Trim();

    /// <summary>
    /// Path.GetFileName drops any directory part, so "capturas/shot.png" becomes "shot.png". The
    /// content type is re-detected from the bytes, which Validate has already required to be
    /// recognizable.
    /// </summary>
    private static SupportMailAttachment ToContract(SupportAttachmentInput input) =>
        new()
        {
            NombreArchivo = Path.GetFileName(input.FileName),
            ContentType = SupportAttachmentPolicy.DetectContentType(input.Content),
            ContenidoBase64 = Convert.ToBase64String(input.Content)
        };

    /// <summary>
    /// Positive versions print with up to 28 decimals and no trailing zeros, so 3.10m shows as
    /// "3.1"; zero or a negative value shows "No disponible".
    /// </summary>
    private static string FormatVersion(decimal value)
    {
        return value > 0
            ? value.ToString("0.############################", CultureInfo.InvariantCulture)
            : "No disponible";
    }
}
