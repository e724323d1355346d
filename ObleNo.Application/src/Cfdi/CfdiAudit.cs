/*
 * Turns a cancelled-CFDI row into dates and two lateness flags. The issue date comes from the
 * row's text date or, failing that, from its fiscal year and period, and both deadlines are
 * derived from it. A separate record labels chained documents by their effect code.
 */
using System.Globalization;
using CalnoTia.VisorCFDI;

namespace ObleNo.Application.Cfdi;

public sealed record CfdiCancellationAssessment(
    DateTime? EmissionDate,
    DateTime? CancellationDate,
    DateTime? ProvisionalDeadline,
    DateTime? AnnualDeadline,
    bool AfterProvisionalReturn,
    bool AfterAnnualReturn)
{
    /// <summary>
    /// Parse tries these lists in this order. Every English format requires an AM/PM marker, so a
    /// slashed date without one falls through to the day-first Mexican formats: 03/04/2024 reads as
    /// 3 April.
    /// </summary>
    private static readonly string[] IsoDateFormats = ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"];
    private static readonly string[] EnglishDateTimeFormats = ["M/d/yyyy h:mm:ss.FFFFFFF tt", "M/d/yyyy h:mm:ss tt", "M/d/yyyy h:mm tt"];
    private static readonly string[] MexicanDateFormats = ["dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy", "d/M/yyyy HH:mm:ss", "d/M/yyyy"];

    public static CfdiCancellationAssessment Evaluate(oVisorCfdiCancelados row)
    {
        var emission = Parse(row.FechaEmision)
            ?? FromFiscalPeriod(row.Ejercicio, row.Periodo);
        var cancellation = Parse(row.FechaCancelacion);

        // The deadline is the 17th of the month after issue: 2024-03-20 becomes 2024-03-01, then
        // 2024-04-01, then 2024-04-17 at midnight.
        var provisional = emission is DateTime issued
            ? new DateTime(issued.Year, issued.Month, 1)
                    .AddMonths(1)
                    .AddDays(16)
            : (DateTime?)null;
        // The deadline is March 31 of the year after issue, so any 2024 issue date yields
        // 2025-03-31.
        var annual = emission is DateTime issuedForAnnual
            ? new DateTime(issuedForAnnual.Year + 1, 3, 31)
            : (DateTime?)null;

        var cancellationDate = cancellation?.Date;
        var issueDate = emission?.Date;
        // Both flags use lifted comparisons on dates with the time dropped. If either side is null
        // the flag is false, and a cancellation on the deadline day itself is not late.
        return new CfdiCancellationAssessment(
            issueDate,
            cancellationDate,
            provisional,
            annual,
            cancellationDate > provisional,
            cancellationDate > annual);
    }

    private static DateTime? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        if (DateTime.TryParseExact(
                text,
                IsoDateFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite |
                DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out var result) ||
            DateTime.TryParseExact(
                text,
                EnglishDateTimeFormats,
                CultureInfo.GetCultureInfo("en-US"),
                DateTimeStyles.AllowLeadingWhite |
                DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out result) ||
            DateTime.TryParseExact(
                text,
                MexicanDateFormats,
                CultureInfo.GetCultureInfo("es-MX"),
                DateTimeStyles.AllowLeadingWhite |
                DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out result) ||
            DateTime.TryParse(
                text,
                CultureInfo.GetCultureInfo("es-MX"),
                DateTimeStyles.AllowWhiteSpaces,
                out result))
        {
            // A result in year 1900 or earlier counts as unparsed, the same floor that
            // FromFiscalPeriod applies.
            return result.Year > 1900 ? result : null;
        }

        return null;
    }

    private static DateTime? FromFiscalPeriod(int year, int period)
    {
        // An invalid year or month returns null rather than letting the DateTime constructor
        // throw.
        if (year <= 1900 || period is < 1 or > 12)
        {
            return null;
        }

        return new DateTime(year, period, 1);
    }
}

public sealed record CfdiDocumentChainEntry(
    string Key,
    string RootUuid,
    CfdiExplorerDocument Document,
    string Title,
    string Subtitle,
    string Relation,
    decimal AppliedAmount)
{
    /// <summary>
    /// Unrecognised or null effect codes fall through to neutral.
    /// </summary>
    public string Tone => Document.Effect switch
    {
        "I" => "income",
        "E" => "expense",
        "P" => "payment",
        "N" => "payroll",
        _ => "neutral"
    };

    public bool HasRisk => !string.IsNullOrWhiteSpace(Document.Risk);
}
