/*
 * Shows payroll evidence for the pre-close screen: KPIs plus one card per visible month, built
 * from a PayrollResult that is rebuilt from Data, Year and Period each time parameters are set. A
 * month card's Detail or Breakdown callback records the chosen month and loads its rows. At most
 * one drawer then opens: a breakdown grid when breakdown rows are loaded, otherwise a document
 * explorer over the detail rows. Closing the drawer clears this selection state.
 */
#pragma warning disable BL0007

using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class FiscalPreClosePayrollEvidence : ComponentBase
{
    private const string Scope = "b-kcme5zw67c";

    [Parameter, EditorRequired]
    public FiscalPreCloseApiData Data { get; set; } = null!;

    [Parameter]
    public int Year { get; set; }

    [Parameter]
    public int Period { get; set; }

    /// <summary>
    /// Assigned in OnParametersSet, which runs before every render, so BuildRenderTree can read it
    /// without a null check.
    /// </summary>
    private PayrollResult payroll = null!;
    /// <summary>
    /// Null means no drawer is open; BuildRenderTree stops after the month cards in that case.
    /// </summary>
    private int? selectedMonth;
    /// <summary>
    /// Period 0 or any value outside 1–12 shows every month; otherwise only the month whose Number
    /// equals Period is shown, e.g. Period 3 leaves just March.
    /// </summary>
    private IReadOnlyList<PayrollMonth> VisibleMonths => Period is < 1 or > 12
        ? payroll.Months
        : payroll.Months.Where(x => x.Number == Period).ToArray();
    private string detailTitle = "";
    private IReadOnlyList<olstVisorSATNominas> details = [];
    /// <summary>
    /// A non-null value makes BuildRenderTree show the breakdown grid instead of the document
    /// explorer.
    /// </summary>
    private IReadOnlyList<olstVisorSATNominasGrupos>? breakdown;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DashboardKpis>(0);
        builder.AddComponentParameter(1, "Items", payroll.Kpis);
        builder.CloseComponent();

        builder.AddMarkupContent(2, "\n");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "preclose-payroll-months");
        builder.AddAttribute(5, Scope);
        foreach (var month in VisibleMonths)
        {
            builder.OpenComponent<PayrollMonthCard>(6);
            builder.AddComponentParameter(7, "Month", month);
            builder.AddComponentParameter(8, "Busy", false);
            // Each card raises these callbacks with a month number, which ShowDetail and
            // ShowBreakdown use both as a lookup key and as a list position.
            builder.AddComponentParameter(9, "Detail", EventCallback.Factory.Create<int>(this, ShowDetail));
            builder.AddComponentParameter(10, "Breakdown", EventCallback.Factory.Create<int>(this, ShowBreakdown));
            // The analytical action is wired to a callback that completes immediately, so that
            // action on a card does nothing here.
            builder.AddComponentParameter(11, "Analytical", EventCallback.Factory.Create<int>(this, Noop));
            builder.SetKey(month.Number);
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (selectedMonth is null)
        {
            return;
        }

        if (breakdown is not null)
        {
            builder.OpenComponent<IconDrawer>(12);
            builder.AddComponentParameter(13, "Title", detailTitle);
            builder.AddComponentParameter(14, "Closed", EventCallback.Factory.Create(this, CloseDetail));
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<FiscalDetailGrid<olstVisorSATNominasGrupos>>(16);
                content.AddComponentParameter(17, "Items", breakdown);
                content.AddComponentParameter(18, "Title", detailTitle);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<FiscalDocumentExplorerDrawer<olstVisorSATNominas>>(19);
        builder.AddComponentParameter(20, "Items", details);
        builder.AddComponentParameter(21, "Title", detailTitle);
        builder.AddComponentParameter(22, "Document", new Func<olstVisorSATNominas, oVisorCfdiCancelados>(Document));
        builder.AddComponentParameter(23, "Closed", EventCallback.Factory.Create(this, CloseDetail));
        builder.CloseComponent();
    }

    /// <summary>
    /// Rebuilding the result on every parameter set keeps the KPIs and month cards in step with the
    /// latest Data, Year and Period.
    /// </summary>
    protected override void OnParametersSet()
    {
        payroll = new(
            new lstVisorSATNominasR
            {
                olstVisorSATNominasColumnas = Data.lstVisorSATNominasColumnas,
                olstVisorSATNominasAnalitica = Data.lstVisorSATNominasAnalitica,
                olstVisorSATNominasGrupos = Data.lstVisorSATNominasGrupos
            },
            new PayrollFilter("", Year, Period));
    }

    private void ShowDetail(int month)
    {
        // Clearing first drops any breakdown left from an earlier selection, so opening a detail
        // after a breakdown shows the document explorer.
        CloseDetail();
        selectedMonth = month;
        details = payroll.Details(month);
        // Reads the month name by position, so Months must hold month n at index n - 1 for the
        // title to match the selected month.
        detailTitle = $"Integración de nómina · {payroll.Months[month - 1].Name} {Year}";
    }

    private void ShowBreakdown(int month)
    {
        // Reuses ShowDetail to reset state and select the month, then loads breakdown rows and
        // replaces the title; the detail rows are loaded too but stay hidden while breakdown is
        // set.
        ShowDetail(month);
        breakdown = payroll.Breakdown(month);
        detailTitle = $"Desglose de nómina · {payroll.Months[month - 1].Name} {Year}";
    }

    private void CloseDetail()
    {
        selectedMonth = null;
        details = [];
        breakdown = null;
    }

    private static Task Noop(int _) => Task.CompletedTask;

    private static oVisorCfdiCancelados Document(olstVisorSATNominas row)
        => PayrollService.Document(row, Normalize(row.TipoConsulta));

    /// <summary>
    /// Accepts short, singular or plural forms: "E" or "Emitido" becomes "Emitidos", "R" or
    /// "Recibido" becomes "Recibidos", null becomes an empty string, and any other value passes
    /// through unchanged.
    /// </summary>
    private static string Normalize(string? value)
        => value is "E" or "Emitido" or "Emitidos" ? "Emitidos"
            : value is "R" or "Recibido" or "Recibidos" ? "Recibidos"
            : value ?? "";
}
