/*
 * Shows retained ISR or IVA for one direction as two panels, income and payments, each with
 * summary figures, an export button and a RetainedTaxRows list. Rows arrive as typed lists but are
 * read by reflection through property names, so both row types share Read and Sum. Tax picks the
 * total property; rows whose total is zero are left out of the counts and of export enabling.
 * Export and Detail requests go to the parent, with Alt+Numpad1 and Alt+Numpad2 as shortcuts for
 * the two exports.
 */
namespace ObleNo.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.Application.Cfdi;

public class RetainedTaxViewer : ComponentBase
{
    [Parameter] public string Direction { get; set; } = "";
    [Parameter, EditorRequired] public string Tax { get; set; } = "";
    [Parameter] public IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATIngresosRDetalle> Incomes { get; set; } = Array.Empty<CalnoTia.Objetos.VisorSAT.olstVisorSATIngresosRDetalle>();
    [Parameter] public IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle> Payments { get; set; } = Array.Empty<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle>();
    [Parameter] public IReadOnlyList<RetainedTaxField> Fields { get; set; } = Array.Empty<RetainedTaxField>();
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<RetainedTaxDetail> Detail { get; set; }
    [Parameter] public EventCallback<IvaIntegrationSource> Export { get; set; }
    /// <summary>
    /// Only the exact, case-sensitive values "Emitidos" and "Recibidos" pass through; empty or any
    /// other value shows "Sin dirección".
    /// </summary>
    private string DirectionText => Direction is "Emitidos" or "Recibidos" ? Direction : "Sin dirección";
    /// <summary>
    /// Only the exact value "ISR" selects TotalRetencionesISR; every other Tax value, empty
    /// included, falls to TotalRetencionesIVA.
    /// </summary>
    private string TotalProperty => Tax == "ISR" ? "TotalRetencionesISR" : "TotalRetencionesIVA";
    /// <summary>
    /// Recomputed by reflection on every access. Example: with Tax "ISR" and row totals 100, 0 and
    /// 50, two rows remain.
    /// </summary>
    private IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATIngresosRDetalle> IncomeRows => Incomes.Where(x => Read(x, TotalProperty) != 0).ToArray();
    private IReadOnlyList<CalnoTia.Objetos.VisorSAT.olstVisorSATPagosRDetalle> PaymentRows => Payments.Where(x => Read(x, TotalProperty) != 0).ToArray();
    private Task ExportIncome() => Export.InvokeAsync(IvaIntegrationSource.Income);
    private Task ExportPayments() => Export.InvokeAsync(IvaIntegrationSource.Payment);
    /// <summary>
    /// Code names the physical key, so only keypad 1 and 2 with Alt match; any other key returns a
    /// completed task without exporting.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e.AltKey && e.Code == "Numpad1" ? ExportIncome() : e.AltKey && e.Code == "Numpad2" ? ExportPayments() : Task.CompletedTask;
    /// <summary>
    /// A missing property or a null value reads as 0; a boxed value of a type other than decimal
    /// throws on the unboxing cast.
    /// </summary>
    private static decimal Read(object row, string property) => (decimal?)row.GetType().GetProperty(property)?.GetValue(row) ?? 0m;
    /// <summary>
    /// Taking object lets both row types share this helper; rows lacking the property add 0.
    /// </summary>
    private decimal Sum(IEnumerable<object> rows, string property) => rows.Sum(x => Read(x, property));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer can diff consecutive
        // renders; keep them unique and unchanged when editing.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tax-iva-viewer tax-retained-viewer");
        builder.AddAttribute(2, "data-tax", Tax);
        // A tabindex of 0 makes the container focusable, which it needs in order to receive the
        // keydown shortcuts.
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "tax-iva-columns");

        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "tax-iva-panel");
        builder.OpenElement(9, "header");
        builder.OpenElement(10, "h3");
        builder.AddContent(11, "Ingresos-Egresos ");
        builder.AddContent(12, DirectionText);
        builder.AddContent(13, " PUE");
        builder.CloseElement();
        builder.OpenComponent<IconButton>(14);
        // Disabled while busy or when no income row has a nonzero retained total.
        builder.AddComponentParameter(15, "Disabled", Busy || IncomeRows.Count == 0);
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportIncome));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(18, "Exportar · Alt+1")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "tax-iva-stats");
        builder.OpenElement(21, "div");
        builder.AddMarkupContent(22, "<span>Número de CFDI vigentes</span>");
        builder.OpenElement(23, "strong");
        builder.AddContent(24, IncomeRows.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(25, "div");
        builder.AddMarkupContent(26, "<span>SubTotal</span>");
        builder.OpenElement(27, "strong");
        // These money figures sum every income row, including zero-total rows the count excludes,
        // and format as currency in the current culture.
        builder.AddContent(28, Sum(Incomes, "SubTotal").ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(29, "div");
        builder.AddMarkupContent(30, "<span>Descuentos</span>");
        builder.OpenElement(31, "strong");
        builder.AddContent(32, Sum(Incomes, "Descuento").ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(33, "div");
        builder.AddMarkupContent(34, "<span>SubTotal - Descuentos</span>");
        builder.OpenElement(35, "strong");
        builder.AddContent(36, Sum(Incomes, "SubTotalNeto").ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<RetainedTaxRows>(37);
        builder.AddComponentParameter(38, "Direction", Direction);
        // The list gets all rows as a fresh object array each render, tagged with its source so
        // detail requests can tell income from payments.
        builder.AddComponentParameter(39, "Rows", Incomes.Cast<object>().ToArray());
        builder.AddComponentParameter(40, "Fields", Fields);
        builder.AddComponentParameter(41, "Source", IvaIntegrationSource.Income);
        builder.AddComponentParameter(42, "Busy", Busy);
        // Wrapping Detail passes the list's detail requests on to this component's parent.
        builder.AddComponentParameter(43, "Detail", EventCallback.Factory.Create<RetainedTaxDetail>(this, Detail));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n    ");

        builder.OpenElement(45, "section");
        builder.AddAttribute(46, "class", "tax-iva-panel");
        builder.OpenElement(47, "header");
        builder.OpenElement(48, "h3");
        builder.AddContent(49, "Pagos ");
        builder.AddContent(50, DirectionText);
        builder.CloseElement();
        builder.OpenComponent<IconButton>(51);
        builder.AddComponentParameter(52, "Disabled", Busy || PaymentRows.Count == 0);
        builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPayments));
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(55, "Exportar · Alt+2")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "tax-iva-stats");
        builder.OpenElement(58, "div");
        builder.AddMarkupContent(59, "<span>Número de CFDI vigentes</span>");
        builder.OpenElement(60, "strong");
        builder.AddContent(61, PaymentRows.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(62, "div");
        builder.OpenElement(63, "span");
        builder.AddContent(64, Tax);
        builder.AddContent(65, " retenido");
        builder.CloseElement();
        builder.OpenElement(66, "strong");
        // Zero rows add nothing, so this equals the total over PaymentRows. Example: totals 100, 0
        // and 50 give 150.00 as currency beside a count of 2.
        builder.AddContent(67, Sum(Payments, TotalProperty).ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<RetainedTaxRows>(68);
        builder.AddComponentParameter(69, "Direction", Direction);
        builder.AddComponentParameter(70, "Rows", Payments.Cast<object>().ToArray());
        builder.AddComponentParameter(71, "Fields", Fields);
        builder.AddComponentParameter(72, "Source", IvaIntegrationSource.Payment);
        builder.AddComponentParameter(73, "Busy", Busy);
        builder.AddComponentParameter(74, "Detail", EventCallback.Factory.Create<RetainedTaxDetail>(this, Detail));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
