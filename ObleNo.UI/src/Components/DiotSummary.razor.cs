/*
 * Turns a DiotResult into five KPI values and rebuilds them whenever parameters change. Only the
 * documents card's caption depends on the year and period, and all the other captions are fixed
 * text.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class DiotSummary
{
    [Parameter, EditorRequired] public DiotResult Result { get; set; } = default!;
    private DashboardKpi documents = default!;
    private DashboardKpi thirdParties = default!;
    private DashboardKpi paidActs = default!;
    private DashboardKpi creditable = default!;
    private DashboardKpi withheld = default!;

    protected override void OnParametersSet()
    {
        // Period 0 stands for the whole year: Year 2024 with Period 0 gives "Ejercicio 2024", and
        // Period 3 gives "Período 03/2024" by zero-padding.
        var context = Result.Period == 0
            ? $"Ejercicio {Result.Year}"
            : $"Período {Result.Period:00}/{Result.Year}";
        // The .NET format strings N0 give counts with separators, and C2 gives amounts as currency
        // with two decimals.
        documents = new DashboardKpi("CFDI analizados", Result.Documents, "N0", "primary", context);
        thirdParties = new DashboardKpi("Terceros identificados", Result.ThirdParties, "N0", "retention", "RFC o identificador fiscal distinto");
        paidActs = new DashboardKpi("Valor neto de actos", Result.PaidActs, "C2", "income", "Actos pagados menos devoluciones, descuentos y bonificaciones");
        creditable = new DashboardKpi("IVA acreditable", Result.CreditableVat, "C2", "success", "IVA acreditable informado para la declaración");
        withheld = new DashboardKpi("IVA retenido", Result.WithheldVat, "C2", "warning", "Dato adicional de IVA retenido");
    }
}
