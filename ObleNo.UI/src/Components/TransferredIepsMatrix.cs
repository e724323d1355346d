/*
 * Renders a fixed IEPS table with a base and a tax column for "Emitidos" (transferred) and for
 * "Recibidos" (creditable), one row per entry of a static row list, plus an accumulated row. Each
 * amount cell comes from Amount, which sums the matching Result.Rows when the cell renders.
 * Clicking an amount raises Selected with the concept, direction, rate and summed value. Rows with
 * no tax concept render a static zero span instead of a button. The row list is built once for the
 * type and shared by every instance.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

/// <summary>
/// IEPS matrix with transferred and creditable base and tax per rate or cuota, plus an accumulated row.
/// Rows without a tax concept show zero as plain text; every other amount raises a selection.
/// </summary>
public class TransferredIepsMatrix : ComponentBase
{
    // Fixed IEPS structure: exento, 0%, eleven rates, otras tasas and cuotas.
    private sealed record IepsRow(
        string Label,
        string Base,
        string? Tax,
        decimal Rate);

    /// <summary>
    /// Built once per type, not per render; array order is display order, and labels are unique,
    /// which the row key relies on.
    /// </summary>
    private static readonly IepsRow[] Rows = CreateRows();

    /// <summary>
    /// A plain span rather than a button, so the tax cells of the Exento and 0% rows cannot raise a
    /// selection; the amount is formatted with the current culture's currency format.
    /// </summary>
    private static readonly RenderFragment Zero = builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "tax-value zero");
        builder.AddContent(2, 0m.ToString("C2"));
        builder.CloseElement();
    };

    /// <summary>
    /// Amount reads Result.Rows during rendering, so a null Result throws at render time.
    /// </summary>
    [Parameter, EditorRequired]
    public TransferredTaxesResult Result { get; set; } = null!;

    [Parameter]
    public EventCallback<TransferredTaxSelection> Selected { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "icon-card tax-matrix tax-ieps-matrix");
        builder.AddAttribute(2, "aria-label", "IEPS trasladado y acreditable");
        builder.AddMarkupContent(3, "<header><h2>IEPS</h2><div class=\"tax-matrix-group\"><strong>Trasladado</strong><strong>Acreditable</strong></div></header>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "tax-matrix-scroll");
        builder.OpenElement(6, "table");
        builder.AddMarkupContent(7, "<thead><tr><th>Tasa o cuota</th><th>Base</th><th>Impuesto</th><th>Base</th><th>Impuesto</th></tr></thead>");
        builder.OpenElement(8, "tbody");
        foreach (IepsRow row in Rows)
        {
            builder.OpenElement(9, "tr");
            // Keying by label lets render diffing match rows across renders; a duplicate label
            // would make the keys collide.
            builder.SetKey(row.Label);
            builder.OpenElement(10, "th");
            builder.AddContent(11, row.Label);
            builder.CloseElement();
            // Cell takes sequence and sequence + 1, so the four cells step by two (12, 14, 16,
            // 18); repeating these numbers on each loop pass is expected in a render loop.
            Cell(builder, 12, Amount(row.Base, "Emitidos", row.Rate));
            Cell(builder, 14, row.Tax == null ? Zero : Amount(row.Tax, "Emitidos", row.Rate));
            Cell(builder, 16, Amount(row.Base, "Recibidos", row.Rate));
            Cell(builder, 18, row.Tax == null ? Zero : Amount(row.Tax, "Recibidos", row.Rate));
            builder.CloseElement();
        }

        // The accumulated row is not a sum of the rows above: it queries the concepts "Base IEPS"
        // and "Impuesto IEPS" with no rate suffix, and it reports rate 0 in its selection.
        builder.OpenElement(20, "tr");
        builder.AddAttribute(21, "class", "tax-matrix-total");
        builder.AddMarkupContent(22, "<th>Acumulado</th>");
        Cell(builder, 23, Amount("Base IEPS", "Emitidos", 0m));
        Cell(builder, 25, Amount("Impuesto IEPS", "Emitidos", 0m));
        Cell(builder, 27, Amount("Base IEPS", "Recibidos", 0m));
        Cell(builder, 29, Amount("Impuesto IEPS", "Recibidos", 0m));
        builder.CloseElement();
        // Closes, in order, tbody, table, the scroll div and the article.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a fragment in a td element and uses two sequence numbers.
    /// </summary>
    private static void Cell(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenElement(sequence, "td");
        builder.AddContent(sequence + 1, content);
        builder.CloseElement();
    }

    private static IepsRow[] CreateRows()
    {
        List<IepsRow> rows = new()
        {
            new("Exento", "Base IEPS Exento", null, 0m),
            new("0%", "Base IEPS 0%", null, 0m)
        };
        // For example, 8 yields the label "8%", the concepts "Base IEPS 8%" and "Impuesto IEPS
        // 8%", and the rate 0.08; 160 yields a rate of 1.60.
        foreach (int rate in new[] { 3, 6, 7, 8, 9, 25, 27, 30, 50, 53, 160 })
        {
            rows.Add(new($"{rate}%", $"Base IEPS {rate}%", $"Impuesto IEPS {rate}%", rate / 100m));
        }

        // Otras tasas and Cuotas carry rate 0 because no single rate applies to them.
        rows.Add(new("Otras tasas", "Base IEPS Otras Tasas", "Impuesto IEPS Otras Tasas", 0m));
        rows.Add(new("Cuotas", "Base IEPS Cuota", "Impuesto IEPS Cuota", 0m));
        return rows.ToArray();
    }

    // Amount fragment centralizes matching by tax type, direction and concept.
    private RenderFragment Amount(string concept, string direction, decimal rate) => builder =>
    {
        // Matching uses exact, case-sensitive string equality on all three fields; an empty
        // Result.Rows or a missing concept gives 0.
        decimal value = Result.Rows
            .Where(x => x.TipoImpuesto == "IEPS" && x.TipoConsulta == direction
                && x.Concepto == concept)
            .Sum(x => x.Importe);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // A zero amount gets the "zero" class; otherwise "Emitidos" gets "transferred" and any
        // other direction gets "creditable".
        builder.AddAttribute(2, "class", value == 0
            ? "tax-value zero"
            : direction == "Emitidos" ? "tax-value transferred" : "tax-value creditable");
        // The lambda captures value from this render, so the selection reports exactly the amount
        // shown; zero amounts are still clickable buttons.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () =>
            Selected.InvokeAsync(new TransferredTaxSelection("IEPS", concept, direction, rate, value))));
        builder.AddContent(4, value.ToString("C2"));
        builder.CloseElement();
    };
}
