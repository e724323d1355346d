/*
 * Defines the input and result shapes for a support request, the fixed list of accepted
 * categories, and the rules for image attachments. TryValidate checks one attachment in order: not
 * empty, within the per-file limit, content recognized by its leading bytes, then an extension
 * that matches the detected type. The first failure sets a user-facing message and returns false.
 * DetectContentType labels a file by its bytes rather than by its name or its supplied
 * ContentType, and the support service reuses it when building the request.
 */
namespace ObleNo.Application.Support;

public sealed record SupportAttachmentInput(string FileName, string ContentType, byte[] Content);

public sealed record SupportSubmissionInput(
    string Category,
    string Module,
    string Comments,
    string Steps,
    string ExpectedResult,
    string ActualResult,
    bool IncludeTechnicalInformation,
    bool IncludeTaxpayer,
    IReadOnlyList<SupportAttachmentInput> Attachments);

public sealed record SupportSubmissionResult(string Message);

public static class SupportOptions
{
    /// <summary>
    /// Validation looks up a category in this list ignoring case.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
    [
        "Actualización de licencia",
        "Renovación de licencia",
        "Soporte técnico",
        "Problemas de acceso",
        "Descarga SAT",
        "Reportes, Excel o PDF",
        "Error en un visor",
        "Sugerencia o mejora"
    ];
}

public static class SupportAttachmentPolicy
{
    public const int MaximumFiles = 3;
    /// <summary>
    /// 2 MB is 2,097,152 bytes, and the 6 MB total equals three full-size files, so the total cap
    /// only bites when the file count rule is bypassed.
    /// </summary>
    public const long MaximumFileBytes = 2L * 1024L * 1024L;
    public const long MaximumTotalBytes = 6L * 1024L * 1024L;

    public static bool TryValidate(SupportAttachmentInput attachment, out string message)
    {
        message = "";

        if (attachment.Content.Length == 0)
        {
            message = "La imagen está vacía.";
            return false;
        }

        if (attachment.Content.Length > MaximumFileBytes)
        {
            message = "Cada imagen puede pesar como máximo 2 MB.";
            return false;
        }

        var detected = DetectContentType(attachment.Content);
        if (detected is null)
        {
            message = "Solo se permiten imágenes PNG, JPG/JPEG o WebP válidas.";
            return false;
        }

        // The extension is lowercased, so "Photo.JPG" passes as ".jpg". A name with no extension
        // gives an empty string and fails the match.
        var extension = Path.GetExtension(attachment.FileName).ToLowerInvariant();
        var validExtension = detected switch
        {
            "image/png" => extension == ".png",
            "image/jpeg" => extension is ".jpg" or ".jpeg",
            "image/webp" => extension == ".webp",
            _ => false
        };

        if (!validExtension)
        {
            message = "La extensión de la imagen no coincide con su contenido.";
            return false;
        }

        return true;
    }

    public static string? DetectContentType(ReadOnlySpan<byte> bytes)
    {
        // Only the leading signature bytes are compared, so a file whose header is valid but whose
        // body is truncated still passes.
        if (bytes.Length >= 8 &&
            bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return "image/png";
        }

        if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255)
        {
            return "image/jpeg";
        }

        // WebP is recognized by "RIFF" at offset 0 and "WEBP" at offset 8, skipping the four bytes
        // between them.
        if (bytes.Length >= 12 &&
            bytes[..4].SequenceEqual("RIFF"u8) &&
            bytes[8..12].SequenceEqual("WEBP"u8))
        {
            return "image/webp";
        }

        return null;
    }
}
