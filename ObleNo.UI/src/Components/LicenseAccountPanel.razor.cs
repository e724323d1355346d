/*
 * Read-only panel that turns a license snapshot into status tones, validity text, usage counts and
 * display formats, using Mexican Spanish formatting for dates and counts. Its logout and update
 * buttons only forward to callbacks supplied by the parent.
 */
using System; using System.Globalization; using System.Threading.Tasks; using ObleNo.Application.Access; using Microsoft.AspNetCore.Components; using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
public partial class LicenseAccountPanel : ComponentBase
{
    private static readonly CultureInfo MexicanCulture = CultureInfo.GetCultureInfo("es-MX");

    [Parameter][EditorRequired] public LicenseAccountSnapshot Value { get; set; } = LicenseAccountSnapshot.Empty;
    [Parameter] public EventCallback Logout { get; set; }
    [Parameter] public EventCallback UpdateRequested { get; set; }
    [Parameter] public bool UpdateBusy { get; set; }
    [Parameter] public string UpdateError { get; set; } = null!;

    /// <summary>
    /// Expired or status 0 is "danger", status 1 is "success", and any other status is "warning".
    /// </summary>
    private string StatusTone => Value.IsExpired || Value.StatusId == 0 ? "danger" : Value.StatusId == 1 ? "success" : "warning";
    /// <summary>
    /// A default date means no date is known and gives 0; a date 45 days ahead gives 45, and past
    /// dates clamp to 0.
    /// </summary>
    private int DaysRemaining => Value.ValidUntil == default ? 0 : Math.Max(0, (Value.ValidUntil.Date - DateTime.Today).Days);
    /// <summary>
    /// A license that is not expired but has 30 or fewer days, including a missing date, is
    /// "warning".
    /// </summary>
    private string ValidityTone => Value.IsExpired ? "danger" : DaysRemaining <= 30 ? "warning" : "success";
    private string ValidityTitle => Value.IsExpired ? "Licencia vencida" : $"Vigente · {DaysRemaining:N0} días restantes";
    private string ValidityDetail => Value.ValidUntil == default
        ? "Sin fecha de vigencia disponible"
        : "Válida hasta el " + Value.ValidUntil.ToString("dd MMM yyyy", MexicanCulture);
    /// <summary>
    /// A limit of zero or less is treated as uncapped, so only the count is shown.
    /// </summary>
    private string TaxpayerUsage => Value.TaxpayerLimit > 0
        ? $"{Value.TaxpayerCount:N0} de {Value.TaxpayerLimit:N0}"
        : Value.TaxpayerCount.ToString("N0", MexicanCulture);
    /// <summary>
    /// Invariant culture keeps the dot separator, and the optional digits drop trailing zeros, so
    /// 1.20 shows as "1.2".
    /// </summary>
    private static string FormatVersion(decimal value) => value > 0
        ? value.ToString("0.############################", CultureInfo.InvariantCulture)
        : "—";
    private Task RequestLogout() => Logout.InvokeAsync();
    private Task RequestUpdate() => UpdateRequested.InvokeAsync();
    private static string TextOrDash(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
    private static string NumberOrDash(int value) => value > 0 ? value.ToString("N0", MexicanCulture) : "—";
    /// <summary>
    /// "Juan Pérez López" gives "JL", a single word gives its first letter, and an empty or blank
    /// name gives a fixed two-letter fallback.
    /// </summary>
    private static string Initials(string value)
    {
        string[] parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length switch
        {
            0 => "IX",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => string.Concat(parts[0][0], parts[^1][0]).ToUpperInvariant(),
        };
    }
}
