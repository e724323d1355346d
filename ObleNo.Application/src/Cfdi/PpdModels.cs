using System.Globalization;

namespace ObleNo.Application.Cfdi;

/// <summary>One XML effect summary from the server PPD result.</summary>
public sealed record PpdAmount(string Effect, int Count, decimal Net, decimal Retained, decimal Transferred, decimal Total);

/// <summary>Month summary grouped by XML effect.</summary>
public sealed record PpdMonth(int Number, IReadOnlyList<PpdAmount> Amounts, int Incidents)
{
    /// <summary>Display name for the month.</summary>
    public string Name => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(Number);

    /// <summary>Difference row for this month.</summary>
    public PpdAmount Difference => new("Diferencia", Amounts.Sum(x => x.Count), Amounts.Sum(x => x.Net), Amounts.Sum(x => x.Retained), Amounts.Sum(x => x.Transferred), Amounts.Sum(x => x.Total));
}
