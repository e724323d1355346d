/*
 * Shows the detail panel for the selected PpdChainDocument, or a "select a document" placeholder
 * when Node is null. For a selected node it shows the title, status and amount, then lists fields
 * from node.Source. It adds a fiscal-risk row only when FiscalRisk is not blank. Three action
 * buttons send the same node to OpenXml, OpenPdf and ShowDetail. Busy disables all three buttons,
 * and the panel's data-tone falls back to "neutral" when there is no node.
 */
using System;
using System.Threading.Tasks;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class PpdChainInspector : ComponentBase
{
    private const string EmptyMarkup =
        "<strong>Selecciona un documento</strong><span>Consulta aquí su información y archivos.</span>";

    [Parameter] public PpdChainDocument? Node { get; set; }
    [Parameter] public string FiscalRisk { get; set; } = "";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<PpdChainDocument> OpenXml { get; set; }
    [Parameter] public EventCallback<PpdChainDocument> OpenPdf { get; set; }
    [Parameter] public EventCallback<PpdChainDocument> ShowDetail { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Copied to a local so the null check and the button lambdas all use the document read at
        // the start of this render.
        var node = Node;

        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "ppd-chain-inspector");
        builder.AddAttribute(2, "data-tone", node?.Tone ?? "neutral");

        // The empty and selected branches use separate sequence ranges (3–7 against 8–39), so
        // switching between them replaces the content rather than patching it.
        if (node is null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ppd-chain-inspector-empty");
            builder.OpenComponent<IconGlyph>(5);
            builder.AddComponentParameter(6, "Name", "search");
            builder.CloseComponent();
            builder.AddMarkupContent(7, EmptyMarkup);
            builder.CloseElement();
        }
        else
        {
            var source = node.Source;

            builder.OpenElement(8, "header");
            builder.OpenElement(9, "div");
            builder.AddMarkupContent(10, "<small>DOCUMENTO SELECCIONADO</small>");
            builder.OpenElement(11, "h2");
            builder.AddContent(12, node.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(13, "span");
            builder.AddContent(14, node.Status);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ppd-chain-inspector-amount");
            builder.AddMarkupContent(17, "<span>Importe</span>");
            builder.OpenElement(18, "strong");
            // "C2" formats with the current culture's currency symbol and two decimals, not a
            // fixed culture.
            builder.AddContent(19, node.Amount.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "dl");
            // A null field interpolates as an empty string. With no serie and no folio, for
            // example, the value is a single space. Only ConciliacionPPD gets placeholder text.
            AddDataItem(builder, 21, "UUID", $"{source.UUID}");
            AddDataItem(builder, 22, "Serie / folio", $"{source.Serie} {source.Folio}");
            AddDataItem(builder, 23, "Fecha", $"{source.FechaCFDI}");
            AddDataItem(builder, 24, "Emisor", $"{source.EmisorRFC} · {source.EmisorNombre}");
            AddDataItem(builder, 25, "Receptor", $"{source.ReceptorRFC} · {source.ReceptorNombre}");
            AddDataItem(builder, 26, "Método / forma", $"{source.MetodoDePago} · {source.FormaDePago}");
            AddDataItem(builder, 27, "Conciliación PPD", string.IsNullOrWhiteSpace(source.ConciliacionPPD) ? "Sin observación" : source.ConciliacionPPD);
            // The risk row sits inside the same dl as a div wrapping dt/dd, so it lines up with
            // the data items.
            if (!string.IsNullOrWhiteSpace(FiscalRisk))
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "ppd-chain-inspector-risk");
                builder.AddMarkupContent(30, "<dt>Riesgo fiscal</dt>");
                builder.OpenElement(31, "dd");
                builder.OpenComponent<IconBadge>(32);
                builder.AddComponentParameter(33, "Tone", "danger");
                // The risk text goes in as a RenderFragment through AddContent, so it is
                // HTML-encoded rather than inserted as markup.
                builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(0, FiscalRisk)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "ppd-chain-inspector-actions");
            // Each lambda captures this render's node, so a click reports the document that was
            // shown when the button rendered.
            AddActionButton(builder, 37, "Ver XML", () => OpenXml.InvokeAsync(node));
            AddActionButton(builder, 38, "Ver PDF", () => OpenPdf.InvokeAsync(node));
            AddActionButton(builder, 39, "Detalle fiscal", () => ShowDetail.InvokeAsync(node), variant: "primary", icon: "search");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// AddContent with a null value writes no text, leaving the dd empty.
    /// </summary>
    private static void AddDataItem(RenderTreeBuilder builder, int sequence, string term, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "dt");
        builder.AddContent(2, term);
        builder.CloseElement();
        builder.OpenElement(3, "dd");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// This is an instance method because it reads Busy and passes this as the EventCallback
    /// receiver, which makes the component re-render after each click handler.
    /// </summary>
    private void AddActionButton(RenderTreeBuilder builder, int sequence, string label, Func<Task> onClick, string? variant = null, string? icon = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<IconButton>(0);
        builder.AddComponentParameter(1, "Disabled", Busy);
        // Variant and Icon are added only when supplied, so IconButton receives no value for them
        // at all instead of receiving null. Skipping sequence 2 or 3 is allowed because the
        // numbers only need to stay in increasing order.
        if (variant is not null)
        {
            builder.AddComponentParameter(2, "Variant", variant);
        }
        if (icon is not null)
        {
            builder.AddComponentParameter(3, "Icon", icon);
        }
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
