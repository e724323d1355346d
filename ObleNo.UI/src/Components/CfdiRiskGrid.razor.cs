/*
 * Builds a fiscal-risk summary for a list of CFDI documents: three KPI sections (overall totals,
 * counts per risk category, counts per document type) above a grid of the same items with per-row
 * actions. Each KPI figure comes from a computed property over Items, so it is recomputed on every
 * render and tracks the current parameter. Category and TypeLabel normalize the grouping keys, and
 * JoinBreakdown turns any group of rows into a "key: count" detail line. Select, open and export
 * events from the grid and row actions go through to the parent's callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class CfdiRiskGrid : ComponentBase
{
    /// <summary>
    /// Shared by every instance. The Effect and RiskCategory columns use the same normalized labels
    /// as the KPI grouping, so grid values match the KPI keys.
    /// </summary>
    private static readonly IReadOnlyList<GridColumn<CfdiExplorerDocument>> columns =
    [
        new("Uuid", "UUID", x => x.Uuid),
        new("Direction", "Dirección", x => x.Direction),
        new("Effect", "Tipo CFDI", x => TypeLabel(x.Effect)),
        new("RiskCategory", "Categoría de riesgo", x => Category(x)),
        new("Date", "Fecha", x => x.Date),
        new("Series", "Serie", x => x.Series),
        new("Folio", "Folio", x => x.Folio),
        new("IssuerRfc", "RFC emisor", x => x.IssuerRfc),
        new("IssuerName", "Emisor", x => x.IssuerName),
        new("ReceiverRfc", "RFC receptor", x => x.ReceiverRfc),
        new("ReceiverName", "Receptor", x => x.ReceiverName),
        new("Status", "Estatus", x => x.Status),
        new("Total", "Total", x => x.Total),
        new("Risk", "Riesgo fiscal", x => x.Risk)
    ];

    /// <summary>
    /// Starts as an empty list so the KPI properties can count, sum and group without a null check.
    /// </summary>
    [Parameter] public IReadOnlyList<CfdiExplorerDocument> Items { get; set; } = [];
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<CfdiExplorerDocument> SelectDocument { get; set; }
    [Parameter] public EventCallback<CfdiExplorerOpenRequest> OpenDocument { get; set; }
    [Parameter] public EventCallback<GridExport<CfdiExplorerDocument>> Export { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cfdi-risk-detail");

        // Each BuildKpiSection call reuses sequence numbers 0–11, so each call gets its own region
        // to keep the three sections from colliding when the tree is diffed.
        builder.OpenRegion(2);
        BuildKpiSection(builder, "risk-overview-title", "RESUMEN", "Riesgo fiscal localizado", OverviewKpis);
        builder.CloseRegion();

        builder.OpenRegion(3);
        BuildKpiSection(builder, "risk-category-title", "POR CATEGORÍA", "Comprobantes en cada categoría de riesgo", CategoryKpis);
        builder.CloseRegion();

        builder.OpenRegion(4);
        BuildKpiSection(builder, "risk-type-title", "POR TIPO DE COMPROBANTE", "Distribución de los comprobantes señalados", TypeKpis);
        builder.CloseRegion();

        builder.OpenComponent<IconGrid<CfdiExplorerDocument>>(5);
        builder.AddComponentParameter(6, "Items", Items);
        builder.AddComponentParameter(7, "Columns", columns);
        builder.AddComponentParameter(8, "Busy", Busy);
        // Passes the parent's Export callback to the grid as its export event.
        builder.AddComponentParameter(9, "OnExport", EventCallback.Factory.Create(this, Export));
        builder.AddComponentParameter(10, "EmptyText", "No existen comprobantes con riesgo fiscal en esta consulta.");
        // The row template creates one CfdiExplorerDocumentActions per row and hands it the
        // current Busy flag and the parent's select and open callbacks.
        builder.AddComponentParameter(11, "RowActions", (RenderFragment<CfdiExplorerDocument>)(row => actions =>
        {
            actions.OpenComponent<CfdiExplorerDocumentActions>(12);
            actions.AddComponentParameter(13, "Document", row);
            actions.AddComponentParameter(14, "Busy", Busy);
            actions.AddComponentParameter(15, "SelectDocument", EventCallback.Factory.Create(this, SelectDocument));
            actions.AddComponentParameter(16, "OpenDocument", EventCallback.Factory.Create(this, OpenDocument));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The titleId is both the heading id and the section's aria-labelledby target, so each call
    /// needs a distinct value to keep ids unique on the page.
    /// </summary>
    private static void BuildKpiSection(
        RenderTreeBuilder builder,
        string titleId,
        string eyebrow,
        string title,
        IReadOnlyList<DashboardKpi> kpis)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "risk-kpi-section");
        builder.AddAttribute(2, "aria-labelledby", titleId);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "risk-section-heading");
        builder.OpenElement(5, "span");
        builder.AddContent(6, eyebrow);
        builder.CloseElement();
        builder.OpenElement(7, "h3");
        builder.AddAttribute(8, "id", titleId);
        builder.AddContent(9, title);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<DashboardKpis>(10);
        builder.AddComponentParameter(11, "Items", kpis);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The first KPI counts all items with a per-type breakdown. The second sums Total and reports
    /// the number of distinct categories; for example, totals 100, 50 and 25 give 175 in currency
    /// format.
    /// </summary>
    private IReadOnlyList<DashboardKpi> OverviewKpis => new[]
    {
        new DashboardKpi("Comprobantes con riesgo", Items.Count, "N0", "danger", TypeBreakdown(Items)),
        new DashboardKpi("Importe relacionado", Items.Sum(x => x.Total), "C2", "warning", $"{CategoryGroups.Count:N0} categorías identificadas")
    };

    /// <summary>
    /// One KPI per risk category, in the alphabetical order of CategoryGroups, each detailed by
    /// document type.
    /// </summary>
    private IReadOnlyList<DashboardKpi> CategoryKpis =>
        CategoryGroups
            .Select(group => new DashboardKpi("Categoría · " + group.Key, group.Count(), "N0", "danger", TypeBreakdown(group)))
            .ToArray();

    /// <summary>
    /// Groups by the display label rather than the raw Effect code, so "i" and "I " both fall under
    /// Ingreso. Unknown codes group by their trimmed text, ignoring case.
    /// </summary>
    private IReadOnlyList<DashboardKpi> TypeKpis =>
        Items
            .GroupBy(x => TypeLabel(x.Effect), StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new DashboardKpi(
                "Tipo · " + group.Key,
                group.Count(),
                "N0",
                "primary",
                CategoryBreakdown(group)))
            .ToArray();

    /// <summary>
    /// Materialized because OverviewKpis reads its Count and CategoryKpis enumerates it. Each
    /// access still regroups Items.
    /// </summary>
    private IReadOnlyList<IGrouping<string, CfdiExplorerDocument>> CategoryGroups =>
        [.. Items
            .GroupBy(Category, StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Missing or blank categories collapse into "Sin categoría"; others are trimmed, so " Alto"
    /// and "alto" share one case-insensitive group keyed by the first spelling met.
    /// </summary>
    private static string Category(CfdiExplorerDocument row)
        => string.IsNullOrWhiteSpace(row.Comprobante?.Categoria)
            ? "Sin categoría"
            : row.Comprobante!.Categoria!.Trim();

    /// <summary>
    /// Matches on the trimmed, upper-cased code, so " p" becomes "Pago". A whitespace-only effect
    /// trims to "" and gives "Sin tipo". Any other code is shown trimmed but in its original case.
    /// </summary>
    private static string TypeLabel(string? effect) => effect?.Trim().ToUpperInvariant() switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "P" => "Pago",
        "N" => "Nómina",
        "R" => "Retenciones",
        "T" => "Traslado",
        null or "" => "Sin tipo",
        _ => effect!.Trim()
    };

    private static string TypeBreakdown(IEnumerable<CfdiExplorerDocument> rows)
        => JoinBreakdown(rows, x => TypeLabel(x.Effect));

    private static string CategoryBreakdown(IEnumerable<CfdiExplorerDocument> rows)
        => JoinBreakdown(rows, Category);

    /// <summary>
    /// Groups rows by the selector, sorts by descending count and then alphabetically, and joins as
    /// "key: count". For example, two Ingreso rows and one Pago row give "Ingreso: 2 · Pago: 1".
    /// With no rows the result is an empty string.
    /// </summary>
    private static string JoinBreakdown(
        IEnumerable<CfdiExplorerDocument> rows,
        Func<CfdiExplorerDocument, string> selector)
        => string.Join(
            " · ",
            rows.GroupBy(selector, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(x => x.Count())
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => $"{x.Key}: {x.Count():N0}"));
}
