/*
 * Plans and labels queries against the SAT download portal. The planner turns a filter's period
 * into monthly, whole-month or daily query ranges. When a range returns 500 rows or more, it is
 * split into days, then into clock hours, and an empty list means it cannot be split further. The
 * formatter turns stage keys and ranges into Spanish progress text. SatPortalDocument carries a
 * portal row's JSON fields plus local state that JsonIgnore keeps out of serialization.
 */
using System.Text.Json.Serialization;

namespace ObleNo.Application.Downloads;

public sealed record SatPortalSearchWarning(DateTime From, DateTime To, string Message);
public sealed record SatPortalSearchResult(
    IReadOnlyList<SatPortalDocument> Documents,
    IReadOnlyList<SatPortalSearchWarning> Warnings);

public sealed record SatDownloadExecution(IReadOnlyList<SatPortalDocument> Found,int Pending,int Uploaded,
    int Unavailable,IReadOnlyList<SatDownloadIssue> Issues,IReadOnlyList<SatPortalSearchWarning> SearchWarnings,
    string Message);

public static class SatDownloadRangePlanner
{
    /// <summary>
    /// A count of exactly 500 also counts as limited, so a range that returns exactly 500 rows is
    /// split as well.
    /// </summary>
    public static bool IsInvoiceResultLimited(int displayedRows) => displayedRows >= 500;
    public static bool IsRetentionResultLimited(int displayedRows) => displayedRows >= 500;
    public static IReadOnlyList<SatPortalQueryRange> CreateInvoice(SatDownloadFilter filter)
    {
        // The comparison is ordinal and case-sensitive, so any other value, including "recibidos",
        // gets monthly ranges.
        if (filter.Direction != "Recibidos") return CreateMonthlyRanges(filter.From, filter.To);

        var ranges = new List<SatPortalQueryRange>();
        var current = filter.From.Date;
        var last = filter.To.Date;
        // Only the dates of From and To are used. For example, 2024-01-15 to 2024-03-10 gives
        // January 15–31 as daily ranges, February as one whole-month range, and March 1–10 as
        // daily ranges.
        for (var month = new DateTime(current.Year, current.Month, 1); month <= last; month = month.AddMonths(1))
        {
            var monthEnd = month.AddMonths(1).AddSeconds(-1);
            var start = current > month ? current : month;
            // A To date that falls inside this month is widened to 23:59:59 of that day.
            var end = last < monthEnd.Date ? last.AddDays(1).AddSeconds(-1) : monthEnd;
            if (start == month && end == monthEnd)
                ranges.Add(new SatPortalQueryRange(month, monthEnd, true));
            else
            {
                for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
                    ranges.Add(new SatPortalQueryRange(d, d.AddDays(1).AddSeconds(-1), false));
            }
        }
        return ranges;
    }

    public static IReadOnlyList<SatPortalQueryRange> CreateRetention(SatDownloadFilter filter)
        => CreateRetentionRanges(filter);

    static IReadOnlyList<SatPortalQueryRange> CreateRetentionRanges(SatDownloadFilter filter)
    {
        if (filter.Direction != "Recibidos") return CreateMonthlyRanges(filter.From, filter.To);
        // The month is taken from From alone, so a period that spans months never matches and is
        // planned day by day.
        var monthStart = new DateTime(filter.From.Year, filter.From.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddSeconds(-1);
        // Only dates are compared, so a From with a time of day still yields a whole-month range
        // that starts at midnight.
        if (filter.From.Date == monthStart && filter.To.Date == monthEnd.Date)
            return [new SatPortalQueryRange(monthStart, monthEnd, true)];
        var ranges = new List<SatPortalQueryRange>();
        // The first range keeps From's time of day, and the last range is cut at To.
        for (var cursor = filter.From; cursor <= filter.To; cursor = cursor.Date.AddDays(1))
        {
            var end = cursor.Date.AddDays(1).AddSeconds(-1);
            if (end > filter.To) end = filter.To;
            ranges.Add(new SatPortalQueryRange(cursor, end, false));
        }
        return ranges;
    }

    public static IReadOnlyList<SatPortalQueryRange> SplitLimitedInvoice(SatPortalQueryRange range)
        => SplitLimitedRange(range);

    public static IReadOnlyList<SatPortalQueryRange> SplitLimitedRetention(SatPortalQueryRange range)
        => SplitLimitedRange(range);

    /// <summary>
    /// A whole month becomes days. A multi-day range becomes per-day pieces that keep its partial
    /// ends. A single day becomes clock-hour pieces.
    /// </summary>
    static IReadOnlyList<SatPortalQueryRange> SplitLimitedRange(SatPortalQueryRange range)
    {
        if (range.WholeMonth)
        {
            var dailyRanges = new List<SatPortalQueryRange>();
            for (var day = range.From.Date; day <= range.To.Date; day = day.AddDays(1))
                dailyRanges.Add(new SatPortalQueryRange(
                    day, day.AddDays(1).AddSeconds(-1), false));
            return dailyRanges;
        }
        if (range.From.Date != range.To.Date)
        {
            var dailyRanges = new List<SatPortalQueryRange>();
            for (var cursor = range.From; cursor <= range.To; cursor = cursor.Date.AddDays(1))
            {
                var end = cursor.Date.AddDays(1).AddSeconds(-1);
                if (end > range.To) end = range.To;
                dailyRanges.Add(new SatPortalQueryRange(cursor, end, false));
            }
            return dailyRanges;
        }
        // A window of 3599 seconds or less, such as 10:00:00–10:59:59, cannot be narrowed, so an
        // empty list is returned.
        if ((range.To - range.From).TotalSeconds <= 3599)
            return Array.Empty<SatPortalQueryRange>();
        var hours = new List<SatPortalQueryRange>();
        for (var cursor = range.From; cursor <= range.To;)
        {
            // Each piece ends at the last second of the cursor's clock hour. For example,
            // 09:30:00–11:15:00 splits into 09:30:00–09:59:59, 10:00:00–10:59:59 and
            // 11:00:00–11:15:00.
            var next = new DateTime(cursor.Year, cursor.Month, cursor.Day, cursor.Hour, 0, 0).AddHours(1).AddSeconds(-1);
            if (next > range.To) next = range.To;
            hours.Add(new SatPortalQueryRange(cursor, next, false));
            cursor = next.AddSeconds(1);
        }
        // Evita recursión infinita cuando la división reproduce exactamente
        // el mismo rango original.
        if (hours.Count == 1 && hours[0].From == range.From
            && hours[0].To == range.To)
            return new List<SatPortalQueryRange>();
        return hours;
    }

    /// <summary>
    /// Month ends here are the last tick of the month, not 23:59:59 as in the other planners. Each
    /// next range starts one tick after the previous end.
    /// </summary>
    static IReadOnlyList<SatPortalQueryRange> CreateMonthlyRanges(DateTime from, DateTime to)
    {
        var ranges = new List<SatPortalQueryRange>();
        var cursor = from;
        while (cursor <= to)
        {
            var first = new DateTime(cursor.Year, cursor.Month, 1);
            var last = first.AddMonths(1).AddTicks(-1);
            var end = last > to ? to : last;
            // WholeMonth compares dates only, so a To at 00:00 on the month's last day still marks
            // the range as a whole month.
            ranges.Add(new SatPortalQueryRange(cursor, end, cursor.Date == first && end.Date == last.Date));
            cursor = end.AddTicks(1);
        }
        return ranges;
    }
}

public static class SatDownloadProgressFormatter
{
    static readonly System.Globalization.CultureInfo Spanish =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    public static string Context(SatDownloadFilter filter)
        => filter.Direction + "-" + PluralStatus(filter.Status);

    /// <summary>
    /// Keys are matched case-insensitively. A blank key becomes "Proceso", and any other unknown
    /// key is returned as given.
    /// </summary>
    public static string Stage(string stage) => stage.ToLowerInvariant() switch
    {
        "search" => "Búsqueda",
        "validate" => "Validación",
        "download" => "Descarga",
        "process" => "Procesamiento",
        "recover" => "Recuperación",
        "navigate" => "Navegación",
        "limit" => "Límite SAT",
        "skip" => "Omisión",
        "pending" => "Pendientes",
        "session" => "Sesión SAT",
        "start" => "Inicio",
        _ => string.IsNullOrWhiteSpace(stage) ? "Proceso" : stage
    };

    /// <summary>
    /// For example, a whole-month January 2024 range gives "Enero-2024", and 15 January 2024 from
    /// 09:00:00 to 09:59:59 gives "15 de Enero de 2024 · 09:00:00–09:59:59".
    /// </summary>
    public static string Period(SatPortalQueryRange range)
    {
        var month = Capitalize(range.From.ToString("MMMM", Spanish));
        if (range.WholeMonth) return $"{month}-{range.From:yyyy}";
        var date = $"{range.From:dd} de {month} de {range.From:yyyy}";
        // A range counts as a full day when it starts at midnight and ends at 23:59:59 or later,
        // so only the date is shown.
        bool fullDay = range.From.TimeOfDay == TimeSpan.Zero
            && range.To.TimeOfDay >= new TimeSpan(23, 59, 59);
        return fullDay ? date : $"{date} · {range.From:HH:mm:ss}–{range.To:HH:mm:ss}";
    }

    /// <summary>
    /// es-MX month names are lowercase, so the first letter is raised for display.
    /// </summary>
    static string Capitalize(string value) => string.IsNullOrEmpty(value)
        ? value : char.ToUpper(value[0], Spanish) + value[1..];

    /// <summary>
    /// Only "vigente" and "cancelado" are pluralized, case-insensitively. Any other status passes
    /// through unchanged.
    /// </summary>
    static string PluralStatus(string value) => value.ToLowerInvariant() switch
    {
        "vigente" => "Vigentes",
        "cancelado" => "Cancelados",
        _ => value
    };
}

public sealed class SatPortalDocument
{
    public string LinkDescarga { get; set; } = "";
    public string folioFiscal { get; set; } = "";
    public string rfcEmisor { get; set; } = "";
    public string nombreEmisor { get; set; } = "";
    public string rfcReceptor { get; set; } = "";
    public string nombreReceptor { get; set; } = "";
    public string fechaEmision { get; set; } = "";
    public string fechaCertificacion { get; set; } = "";
    public string pac { get; set; } = "";
    public string total { get; set; } = "";
    public string efecto { get; set; } = "";
    public string estatusCancelacion { get; set; } = "";
    public string estadoComprobante { get; set; } = "";
    public string estatusProcesoCan { get; set; } = "";
    public string fechaProcesoCan { get; set; } = "";
    public string rfcProcesoCan { get; set; } = "";
    [JsonIgnore] public bool PendingStatusKnown { get; set; }
    [JsonIgnore] public bool PendingDownload { get; set; }
    [JsonIgnore] public string LocalPath { get; set; } = "";
    [JsonIgnore] public string LocalDownloadError { get; set; } = "";
    /// <summary>
    /// -1 means no portal row position has been recorded.
    /// </summary>
    [JsonIgnore] public int PortalRowIndex { get; set; } = -1;
}

public sealed class SatTimbreIdentity { public string UUID { get; set; } = ""; }
public sealed record SatDuplicateRequest(string Mac, string RfcContribuyente, List<SatTimbreIdentity> Model, List<SatPortalDocument> lst);
public sealed record SatProcessRequest(string Mac, string RfcContribuyente, string TipoConsulta, string Portal);
