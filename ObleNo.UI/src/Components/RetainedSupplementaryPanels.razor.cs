using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

/// <summary>
/// Paneles de IEPS, Nómina y Retención e Información de Pagos sobre la misma matriz direccional.
/// </summary>
public class RetainedSupplementaryPanels : ComponentBase
{
    /// <summary>IEPS emitido capturado o cargado.</summary>
    [Parameter]
    public decimal IepsIssued { get; set; }

    /// <summary>IEPS recibido capturado o cargado.</summary>
    [Parameter]
    public decimal IepsReceived { get; set; }

    /// <summary>Percepciones de nómina emitidas capturadas o cargadas.</summary>
    [Parameter]
    public decimal PayrollIssued { get; set; }

    /// <summary>Percepciones de nómina recibidas capturadas o cargadas.</summary>
    [Parameter]
    public decimal PayrollReceived { get; set; }

    /// <summary>Total conservado en retenciones e información de pagos emitidas.</summary>
    [Parameter]
    public decimal PaymentIssued { get; set; }

    /// <summary>Total conservado en retenciones e información de pagos recibidas.</summary>
    [Parameter]
    public decimal PaymentReceived { get; set; }

    /// <summary>Solicita integración de IEPS.</summary>
    [Parameter]
    public EventCallback<string> Ieps { get; set; }

    /// <summary>Solicita integración de Nómina.</summary>
    [Parameter]
    public EventCallback<string> Payroll { get; set; }

    /// <summary>Solicita integración de Retención e Información de Pagos.</summary>
    [Parameter]
    public EventCallback<string> PaymentInformation { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each panel is a RetainedDirectionalMatrix that differs only in parameters, so IEPS,
        // Nómina and payments share one layout and one selection flow.
        builder.OpenComponent<RetainedDirectionalMatrix>(0);
        builder.AddComponentParameter(1, "Title", "IEPS");
        builder.AddComponentParameter(2, "Theme", "ieps");
        builder.AddComponentParameter(3, "Concept", "Impuesto IEPS");
        builder.AddComponentParameter(4, "Issued", IepsIssued);
        builder.AddComponentParameter(5, "Received", IepsReceived);
        // The panel's own callback is passed straight through, so a selection in the matrix
        // reaches the parent without being wrapped here.
        builder.AddComponentParameter(6, "Selected", Ieps);
        builder.CloseComponent();
        // Sequence numbers stay fixed and increase per call so the diff can match each matrix
        // across renders; renumbering one block shifts the others.
        builder.AddMarkupContent(7, "\n");

        // Payroll amounts go in the same Issued/Received slots as tax amounts, so the matrix shows
        // them with the same formatting and click behaviour.
        builder.OpenComponent<RetainedDirectionalMatrix>(8);
        builder.AddComponentParameter(9, "Title", "Nómina");
        builder.AddComponentParameter(10, "Theme", "nomina");
        builder.AddComponentParameter(11, "Concept", "Sueldos y salarios");
        builder.AddComponentParameter(12, "Issued", PayrollIssued);
        builder.AddComponentParameter(13, "Received", PayrollReceived);
        builder.AddComponentParameter(14, "Selected", Payroll);
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n");

        // This last panel adds no trailing separator because nothing follows it.
        builder.OpenComponent<RetainedDirectionalMatrix>(16);
        builder.AddComponentParameter(17, "Title", "Retención e información de pagos");
        builder.AddComponentParameter(18, "Theme", "payments");
        builder.AddComponentParameter(19, "Concept", "Monto total retenido");
        builder.AddComponentParameter(20, "Issued", PaymentIssued);
        builder.AddComponentParameter(21, "Received", PaymentReceived);
        builder.AddComponentParameter(22, "Selected", PaymentInformation);
        builder.CloseComponent();
    }
}
