/*
 * Shows the integration for one TransferredTaxSelection: a header with direction, concept, tax and
 * period title, then one of three bodies chosen by Mode. When Tax contains "Local"
 * (case-insensitive), Mode starts null and two buttons let the user choose. Each button sets Mode
 * and raises Integration or ConceptsRequested so the parent can supply the matching lists. For
 * other taxes Mode starts as "integration" and the incomes and payments grids appear side by side;
 * "concepts" shows the local tax concept grid instead. OnParametersSet resets Mode only when
 * Selection differs from the last one seen.
 */
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>
/// Integration of a selected tax amount: incomes/PUE and payments side by side. For local taxes the
/// user first chooses between the integration and the list of local tax concepts.
/// </summary>
public class TransferredIntegration : ComponentBase
{
    /// <summary>
    /// Null means the local-tax choice is still pending; the other values used are "integration"
    /// and "concepts".
    /// </summary>
    private string? Mode;

    /// <summary>
    /// The Selection that last set Mode. It is compared with object.Equals, so what counts as a new
    /// selection follows TransferredTaxSelection's equality.
    /// </summary>
    private TransferredTaxSelection? LastSelection;

    [Parameter, EditorRequired]
    public TransferredTaxSelection Selection { get; set; } = null!;

    [Parameter] public string PeriodTitle { get; set; } = "";
    [Parameter] public IReadOnlyList<olstVisorSATIngresosRDetalle> Incomes { get; set; } = Array.Empty<olstVisorSATIngresosRDetalle>();
    [Parameter] public IReadOnlyList<olstVisorSATPagosRDetalle> Payments { get; set; } = Array.Empty<olstVisorSATPagosRDetalle>();
    [Parameter] public IReadOnlyList<oVisorConceptosImpuestosT> Concepts { get; set; } = Array.Empty<oVisorConceptosImpuestosT>();
    [Parameter] public EventCallback Integration { get; set; }
    [Parameter] public EventCallback ConceptsRequested { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "tax-integration");
        builder.OpenElement(2, "header");
        builder.OpenElement(3, "p");
        builder.AddContent(4, Selection.Direction);
        builder.AddContent(5, " · ");
        builder.AddContent(6, Selection.Concept);
        builder.CloseElement();
        builder.OpenElement(7, "h3");
        builder.AddContent(8, "Integración ");
        builder.AddContent(9, Selection.Tax);
        builder.AddContent(10, " ");
        builder.AddContent(11, PeriodTitle);
        builder.CloseElement();
        builder.CloseElement();

        // Only local taxes can reach this branch, because OnParametersSet gives every other
        // selection "integration".
        if (Selection.Tax.Contains("Local", StringComparison.OrdinalIgnoreCase) && Mode == null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "tax-integration-actions");
            builder.OpenComponent<IconButton>(14);
            builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowIntegration));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Ver integración")));
            builder.CloseComponent();
            builder.OpenComponent<IconButton>(18);
            builder.AddComponentParameter(19, "Variant", "primary");
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowConcepts));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content => content.AddContent(22, "Ver conceptos")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Mode != "concepts")
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "tax-integration-columns");
            builder.OpenElement(25, "div");
            builder.AddMarkupContent(26, "<h4>Ingresos / Egresos PUE</h4>");
            builder.OpenComponent<FiscalDetailGrid<olstVisorSATIngresosRDetalle>>(27);
            // The grids show whatever lists the parent passes; by default these are empty arrays,
            // so a pending parent load shows empty grids rather than failing.
            builder.AddComponentParameter(28, "Items", Incomes);
            builder.AddComponentParameter(29, "Title", "Integración CFDI");
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(30, "div");
            // This heading is fixed text and does not change with Selection.Direction.
            builder.AddMarkupContent(31, "<h4>Pagos recibidos</h4>");
            builder.OpenComponent<FiscalDetailGrid<olstVisorSATPagosRDetalle>>(32);
            builder.AddComponentParameter(33, "Items", Payments);
            builder.AddComponentParameter(34, "Title", "Integración pagos");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Reached only after ShowConcepts has set Mode for a local-tax selection.
            builder.OpenComponent<FiscalDetailGrid<oVisorConceptosImpuestosT>>(35);
            builder.AddComponentParameter(36, "Items", Concepts);
            builder.AddComponentParameter(37, "Title", "Conceptos de impuestos locales");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The mode is reset only when the selection changes, so a user's choice survives other new
        // parameters while a new selection starts from its own default mode.
        if (!Equals(Selection, LastSelection))
        {
            LastSelection = Selection;
            // Example: a tax of "ISR Local" yields null, so the user must choose first; a tax of
            // "IEPS" yields "integration".
            Mode = Selection.Tax.Contains("Local", StringComparison.OrdinalIgnoreCase) ? null : "integration";
        }
    }

    private async Task ShowIntegration()
    {
        // Mode is set before the parent callback is awaited. Because the handler was created with
        // this component as receiver, the re-render after the click shows the chosen body even
        // while the parent is still loading.
        Mode = "integration";
        await Integration.InvokeAsync();
    }

    private async Task ShowConcepts()
    {
        // Set before awaiting for the same reason; the concept grid renders the current Concepts
        // until the parent supplies new ones.
        Mode = "concepts";
        await ConceptsRequested.InvokeAsync();
    }
}
