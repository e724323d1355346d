/*
 * Renders the transferred-tax summary. IVA and IEPS go to their own matrix components, and every
 * other tax name found in Result.Lines gets a card with a table of concept, kind, issued and
 * received amounts. Clicking an amount reports a TransferredTaxSelection through Selected. Both
 * matrices receive the same callback, so the parent handles selections from all three sources in
 * one place. Taxes whose name contains "Local" also get a row of buttons per direction, which
 * raise LocalIntegration or LocalIntegrationDetail carrying only the direction text.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObleNo.UI.Components;

/// <summary>Matrices de IVA e IEPS y tarjetas por cada otro impuesto trasladado con columnas Concepto, Tipo, Emitidos y Recibidos.</summary>
public class TransferredTaxesSummary : ComponentBase
{
    [Parameter, EditorRequired] public TransferredTaxesResult Result { get; set; } = null!;
    [Parameter] public EventCallback<TransferredTaxSelection> Selected { get; set; }
    [Parameter] public EventCallback<string> LocalIntegration { get; set; }
    [Parameter] public EventCallback<string> LocalIntegrationDetail { get; set; }
    [Parameter] public bool Busy { get; set; }

    /// <summary>
    /// Holds the distinct non-blank tax names in order of first appearance. It is recomputed on
    /// each access, so every render rebuilds it from the current Result.
    /// </summary>
    IReadOnlyList<string> Taxes => Result.Lines.Select(x => x.Tax).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
    /// <summary>
    /// The test is a case-insensitive substring match, so a name such as "Impuesto local" counts as
    /// local.
    /// </summary>
    static bool IsLocal(string tax) => tax.Contains("Local", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The amount sent matches the clicked column: issued true sends line.Issued with direction
    /// Emitidos, otherwise it sends line.Received with Recibidos.
    /// </summary>
    Task Select(string tax, TransferredTaxLine line, bool issued) =>
        Selected.InvokeAsync(new TransferredTaxSelection(tax, line.Concept, issued ? "Emitidos" : "Recibidos", 0, issued ? line.Issued : line.Received));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "tax-summary-grid");
        builder.AddAttribute(2, "aria-label", "Resumen de impuestos trasladados");

        builder.OpenComponent<TransferredIvaMatrix>(3);
        builder.AddComponentParameter(4, "Result", Result);
        builder.AddComponentParameter(5, "Selected", EventCallback.Factory.Create<TransferredTaxSelection>(this, Selected));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\n    ");
        builder.OpenComponent<TransferredIepsMatrix>(7);
        builder.AddComponentParameter(8, "Result", Result);
        builder.AddComponentParameter(9, "Selected", EventCallback.Factory.Create<TransferredTaxSelection>(this, Selected));
        builder.CloseComponent();

        foreach (var tax in Taxes)
        {
            // IVA and IEPS are already drawn by the matrices above, so the cards skip them to
            // avoid showing them twice.
            if (tax is "IVA" or "IEPS") continue;

            var lines = Result.Lines.Where(x => x.Tax == tax).ToArray();
            var local = IsLocal(tax);
            // These totals only gate the local drilldown buttons, so a direction whose lines sum
            // to 0 gets disabled buttons.
            var issuedTotal = lines.Sum(x => x.Issued);
            var receivedTotal = lines.Sum(x => x.Received);

            builder.OpenElement(10, "article");
            builder.AddAttribute(11, "class", "icon-card tax-summary-card " + (local ? "tax-local-card" : ""));
            // Cards reuse sequence numbers from 10 onward on every iteration, so keying by tax
            // name lets the renderer match each card to its tax when the set of taxes changes.
            builder.SetKey(tax);
            builder.OpenElement(12, "header");
            builder.OpenElement(13, "div");
            builder.AddMarkupContent(14, "<small>Impuesto trasladado</small>");
            builder.OpenElement(15, "h2");
            builder.AddContent(16, tax);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (lines.Length == 0)
            {
                builder.AddMarkupContent(17, "<p class=\"grid-empty\">Sin acumulados para este período.</p>");
            }
            else
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "tax-summary-scroll");
                builder.OpenElement(20, "table");
                builder.AddMarkupContent(21, "<thead><tr><th>Concepto</th><th>Tipo</th><th>Emitidos</th><th>Recibidos</th></tr></thead>");
                builder.OpenElement(22, "tbody");
                // Rows carry no key and are matched by position. The handlers below capture the
                // per-iteration tax and line, so each button reports its own row.
                foreach (var line in lines)
                {
                    builder.OpenElement(23, "tr");
                    builder.OpenElement(24, "td");
                    builder.AddContent(25, line.Concept);
                    builder.CloseElement();
                    builder.OpenElement(26, "td");
                    builder.AddContent(27, line.Kind);
                    builder.CloseElement();

                    builder.OpenElement(28, "td");
                    builder.OpenElement(29, "button");
                    // A zero amount gets the zero class instead of transferred. For example,
                    // Issued 0 renders its C2 currency text styled as zero, but the button stays
                    // clickable.
                    builder.AddAttribute(30, "class", "tax-value " + (line.Issued == 0 ? "zero" : "transferred"));
                    builder.AddAttribute(31, "type", "button");
                    builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(tax, line, true)));
                    builder.AddContent(33, line.Issued.ToString("C2"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(34, "td");
                    builder.OpenElement(35, "button");
                    builder.AddAttribute(36, "class", "tax-value " + (line.Received == 0 ? "zero" : "creditable"));
                    builder.AddAttribute(37, "type", "button");
                    builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(tax, line, false)));
                    builder.AddContent(39, line.Received.ToString("C2"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (local)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "tax-local-drilldown-actions");
                // LocalActions uses 13 sequence numbers starting from its base, so Emitidos takes
                // 42 to 54, the separator uses 55, and Recibidos starts at 56. This keeps every
                // frame's sequence number distinct.
                LocalActions(builder, 42, "Emitidos", issuedTotal);
                builder.AddMarkupContent(55, "\n                ");
                LocalActions(builder, 56, "Recibidos", receivedTotal);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one labelled group with two buttons for a direction. Both buttons are disabled while
    /// Busy is true or when the direction's total is 0, and each one raises its callback with the
    /// direction text.
    /// </summary>
    void LocalActions(RenderTreeBuilder builder, int sequence, string direction, decimal total)
    {
        builder.OpenElement(sequence, "div");
        builder.AddMarkupContent(sequence + 1, "<span>" + direction + "</span>");

        builder.OpenComponent<IconButton>(sequence + 2);
        builder.AddComponentParameter(sequence + 3, "Disabled", Busy || total == 0);
        builder.AddComponentParameter(sequence + 4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LocalIntegration.InvokeAsync(direction)));
        // The child-content lambda captures sequence, so its inner markup number follows the
        // caller's base.
        builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(sequence + 6, "Ver integración")));
        builder.CloseComponent();

        builder.OpenComponent<IconButton>(sequence + 7);
        builder.AddComponentParameter(sequence + 8, "Variant", "primary");
        builder.AddComponentParameter(sequence + 9, "Disabled", Busy || total == 0);
        builder.AddComponentParameter(sequence + 10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LocalIntegrationDetail.InvokeAsync(direction)));
        builder.AddAttribute(sequence + 11, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(sequence + 12, "Ver integración detalle")));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
