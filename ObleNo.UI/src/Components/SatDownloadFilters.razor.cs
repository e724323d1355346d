/*
 * Holds the download search options as component state and, on Submit or F12, packs them into a
 * SatDownloadFilter raised through Search; Cancel only raises CancelSearch. The complement list
 * follows the chosen portal.
 */
using ObleNo.Application.Downloads;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class SatDownloadFilters
{
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<SatDownloadFilter> Search { get; set; }
    [Parameter] public EventCallback CancelSearch { get; set; }

    private string portal = "Facturas";
    private string direction = "Emitidos";
    private string rfc = "";
    private string thirdParty = "";
    private string complement = "Todos";
    private string status = "Todos";
    private string voucher = "Todos";
    private string uuidText = "";
    private DateTime from = DateTime.Today.AddDays(-1);
    private DateTime to = DateTime.Today;
    private bool uuidMode;

    private IReadOnlyList<string> Complements => portal == "Facturas"
        ? SatDownloadService.InvoiceComplements
        : SatDownloadService.RetentionComplements;

    /// <summary>
    /// Splits on line breaks, commas, semicolons, spaces and tabs, drops blanks and removes
    /// case-insensitive duplicates, so "a, A;b" yields ["a","b"].
    /// </summary>
    private string[] Uuids => uuidText
        .Split(['\r', '\n', ',', ';', ' ', '\t'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    private int UuidCount => Uuids.Length;

    /// <summary>
    /// Widens dates to whole days, with the start at midnight and the end at 23:59:59. Trims and
    /// upper-cases both RFCs, and sends UUIDs only in UUID mode, otherwise null.
    /// </summary>
    private Task Submit() => Search.InvokeAsync(new SatDownloadFilter(
        portal,
        direction,
        from.Date,
        to.Date.AddDays(1).AddSeconds(-1),
        rfc.Trim().ToUpperInvariant(),
        thirdParty.Trim().ToUpperInvariant(),
        complement,
        status,
        voucher,
        uuidMode ? Uuids : null));

    private Task Cancel() => CancelSearch.InvokeAsync();

    private Task HandleKey(KeyboardEventArgs e) => e.Key == "F12" ? Submit() : Task.CompletedTask;
}
