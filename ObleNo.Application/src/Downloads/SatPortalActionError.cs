/*
 * Recognizes SAT portal error pages by either of two phrases, ignoring case, and returns an error
 * record whose Spanish message includes the portal's reference GUID when one appears; blank or
 * unmatched text yields null.
 */
using System.Text.RegularExpressions;

namespace ObleNo.Application.Downloads;

public sealed record SatPortalActionError(string Reference, string Message);

public static partial class SatPortalErrorDetector
{
    private const string ActionErrorText = "Ha ocurrido un error al procesar su última acción";

    public static SatPortalActionError? Detect(string? pageText)
    {
        if (string.IsNullOrWhiteSpace(pageText) || !ContainsRecoverableError(pageText))
        {
            return null;
        }

        var match = ReferencePattern().Match(pageText);
        // Reference is the empty string, not null, when no GUID is found, and the message then
        // leaves the reference out.
        var reference = match.Success ? match.Groups["reference"].Value : "";
        var message = string.IsNullOrWhiteSpace(reference)
            ? "El SAT no pudo procesar la consulta."
            : $"El SAT no pudo procesar la consulta. Referencia SAT: {reference}.";

        return new SatPortalActionError(reference, message);
    }

    /// <summary>
    /// Matches a hyphenated 8-4-4-4-12 hex GUID, ignoring case, after "referencia" and a colon with
    /// optional surrounding whitespace.
    /// </summary>
    [GeneratedRegex(@"referencia\s*:\s*(?<reference>[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferencePattern();

    private static bool ContainsRecoverableError(string value) =>
        value.Contains(ActionErrorText, StringComparison.OrdinalIgnoreCase)
        || value.Contains("No se pudo completar la operación", StringComparison.OrdinalIgnoreCase);
}
