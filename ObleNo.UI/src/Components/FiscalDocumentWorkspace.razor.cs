/*
 * Lays out a two-pane workspace: a grid of items, and beside it a preview of the selected item.
 * The grid receives the items, the selection and RowSelected directly, so the parent owns
 * selection and must pass the chosen row back as SelectedItem for the preview to appear. The
 * preview comes from the Preview callback when that returns non-null, otherwise from
 * FiscalDocumentPreview.From applied to the item and its Document result. Footer buttons raise the
 * parent's callbacks with the selected item. An empty-state panel replaces the preview when
 * nothing is selected or Document is null.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class FiscalDocumentWorkspace<TItem> : ComponentBase
{
    [Parameter]
    public IReadOnlyList<TItem> Items { get; set; } = [];

    [Parameter]
    public string Title { get; set; } = "Consulta";

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public TItem? SelectedItem { get; set; }

    /// <summary>
    /// Needed for the preview pane as well as the grid: while it is null, the empty state is
    /// rendered even when an item is selected.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<TItem, CalnoTia.VisorCFDI.oVisorCfdiCancelados>? Document { get; set; }

    /// <summary>
    /// Optional override. A null callback, or a callback that returns null, falls back to the
    /// preview built from the item and its Document result.
    /// </summary>
    [Parameter]
    public Func<TItem, FiscalDocumentPreview?>? Preview { get; set; }

    /// <summary>
    /// Rendered after the built-in sections inside the scroll container, so it scrolls along with
    /// them.
    /// </summary>
    [Parameter]
    public RenderFragment<TItem>? PreviewContent { get; set; }

    [Parameter]
    public EventCallback<TItem> RowSelected { get; set; }

    [Parameter]
    public EventCallback<FiscalWorkspaceDocumentRequest<TItem>> OpenDocument { get; set; }

    [Parameter]
    public EventCallback<TItem> ViewFiscalDetail { get; set; }

    [Parameter]
    public EventCallback<TItem> OpenExplorer { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "fiscal-document-workspace");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "document-workspace-grid");
        builder.OpenComponent<FiscalDetailGrid<TItem>>(4);
        builder.AddComponentParameter(5, "Items", Items);
        builder.AddComponentParameter(6, "Title", Title);
        builder.AddComponentParameter(7, "Document", Document);
        // The grid's own document actions are switched off, because this component offers them in
        // the preview footer instead.
        builder.AddComponentParameter(8, "ShowDocumentActions", false);
        builder.AddComponentParameter(9, "SelectedItem", SelectedItem);
        builder.AddComponentParameter(10, "RowSelected", RowSelected);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "aside");
        builder.AddAttribute(12, "class", "document-workspace-preview");

        // Copied to a local so that the footer lambdas capture the item selected at this render
        // rather than reading the parameter when clicked.
        var selected = SelectedItem;
        if (selected is not null && Document is not null)
        {
            var document = Document(selected);
            // Document is always invoked here, even when Preview supplies its own preview, because
            // its result is computed before the fallback is chosen.
            var preview = Preview?.Invoke(selected) ?? FiscalDocumentPreview.From(selected, document);

            builder.OpenElement(13, "header");
            builder.OpenElement(14, "div");
            builder.AddMarkupContent(15, "<span>CFDI SELECCIONADO</span>");
            builder.OpenElement(16, "h3");
            builder.AddContent(17, Value(preview.Uuid));
            builder.CloseElement();
            builder.OpenElement(18, "p");
            builder.AddContent(19, Value(preview.Direction));
            builder.AddMarkupContent(20, " · ");
            builder.AddContent(21, Effect(preview.Effect));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenComponent<IconBadge>(22);
            // Any status containing "cancel" in any case, such as "Cancelado", gets the danger
            // tone; every other status gets success.
            builder.AddComponentParameter(23, "Tone", StatusTone(preview.Status));
            // Because ChildContent is passed as a RenderFragment attribute, the badge renders the
            // dash-substituted status text.
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(0, Value(preview.Status))));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "document-preview-scroll");

            builder.OpenElement(27, "section");
            builder.AddAttribute(28, "class", "document-preview-parties");
            Party(builder, 29, "EMISOR", preview.IssuerName, preview.IssuerRfc);
            Party(builder, 30, "RECEPTOR", preview.ReceiverName, preview.ReceiverRfc);
            builder.CloseElement();

            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "document-preview-section");
            builder.AddMarkupContent(33, "<h4>Información del comprobante</h4>");
            builder.OpenElement(34, "dl");
            builder.AddAttribute(35, "class", "document-preview-data");
            Field(builder, 36, "preview-data-wide", "UUID", Value(preview.Uuid));
            Field(builder, 37, null, "Serie", Value(preview.Series));
            Field(builder, 38, null, "Folio", Value(preview.Folio));
            Field(builder, 39, null, "Fecha de emisión", Value(preview.Date));
            Field(builder, 40, null, "Fecha de timbrado", Value(preview.StampDate));
            Field(builder, 41, null, "Tipo de comprobante", Effect(preview.Effect));
            Field(builder, 42, null, "Moneda", Value(preview.Currency));
            Field(builder, 43, null, "Método de pago", Value(preview.PaymentMethod));
            Field(builder, 44, null, "Forma de pago", Value(preview.PaymentForm));
            Field(builder, 45, null, "Uso CFDI", Value(preview.CfdiUse));
            Field(builder, 46, null, "Régimen fiscal emisor", Value(preview.IssuerRegime));
            Field(builder, 47, null, "Régimen fiscal receptor", Value(preview.ReceiverRegime));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "section");
            builder.AddAttribute(49, "class", "document-preview-section document-preview-amounts");
            builder.AddMarkupContent(50, "<h4>Importes</h4>");
            builder.OpenElement(51, "dl");
            builder.AddAttribute(52, "class", "document-preview-data");
            // Amounts are not checked for emptiness: a zero value still prints as currency with
            // two decimals in the current culture.
            Field(builder, 53, null, "Subtotal", preview.Subtotal.ToString("C2"));
            Field(builder, 54, null, "Descuento", preview.Discount.ToString("C2"));
            Field(builder, 55, "preview-total", "Importe total", preview.Total.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            // The concepts section is left out entirely when the preview's concept text is null,
            // empty or whitespace.
            if (!string.IsNullOrWhiteSpace(preview.Concepts))
            {
                builder.OpenElement(56, "section");
                builder.AddAttribute(57, "class", "document-preview-section document-preview-concepts");
                builder.AddMarkupContent(58, "<h4>Conceptos</h4>");
                builder.OpenElement(59, "p");
                builder.AddContent(60, preview.Concepts);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (PreviewContent is not null)
            {
                builder.AddContent(61, PreviewContent(selected));
            }

            builder.CloseElement();

            builder.OpenElement(62, "footer");
            // The XML and PDF buttons share the same OpenDocument callback. The request's boolean
            // is false here and true for PDF, so the parent chooses the format from that flag.
            Action(builder, 63, "folder", null, "Ver XML",
                () => OpenDocument.InvokeAsync(new FiscalWorkspaceDocumentRequest<TItem>(selected, false)));
            Action(builder, 64, "desktop", null, "Ver PDF",
                () => OpenDocument.InvokeAsync(new FiscalWorkspaceDocumentRequest<TItem>(selected, true)));
            Action(builder, 65, null, null, "Ver detalle fiscal",
                () => ViewFiscalDetail.InvokeAsync(selected));
            Action(builder, 66, "search", "primary", "Explorador CFDI",
                () => OpenExplorer.InvokeAsync(selected));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "document-preview-empty");
            builder.OpenElement(69, "span");
            builder.OpenComponent<IconGlyph>(70);
            builder.AddComponentParameter(71, "Name", "search");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(72, "<h3>Selecciona un comprobante</h3>");
            builder.AddMarkupContent(73, "<p>El panel conservará el grid y mostrará aquí su información, documentos y análisis fiscal.</p>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The region keeps inner sequences 0–6 local to each party. A missing name or RFC renders as
    /// the dash.
    /// </summary>
    static void Party(RenderTreeBuilder builder, int sequence, string label, string? name, string? rfc)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "span");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "strong");
        builder.AddContent(4, Value(name));
        builder.CloseElement();
        builder.OpenElement(5, "small");
        builder.AddContent(6, Value(rfc));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same dt/dd layout as the concept preview's field helper. The class attribute is omitted when
    /// css is null.
    /// </summary>
    static void Field(RenderTreeBuilder builder, int sequence, string? css, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        if (css is not null) builder.AddAttribute(1, "class", css);
        builder.OpenElement(2, "dt");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "dd");
        builder.AddContent(5, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// An instance method because it reads Busy, so every footer button is disabled while Busy is
    /// true. Variant and Icon are only set when non-null. The callback is created with this
    /// component as receiver, so Blazor re-renders this component after the handler's task
    /// completes.
    /// </summary>
    void Action(RenderTreeBuilder builder, int sequence, string? icon, string? variant, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<IconButton>(0);
        builder.AddComponentParameter(1, "Disabled", Busy);
        if (variant is not null) builder.AddComponentParameter(2, "Variant", variant);
        if (icon is not null) builder.AddComponentParameter(3, "Icon", icon);
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Null, empty or whitespace text becomes "—"; for example " " → "—". Any other text is
    /// returned unchanged.
    /// </summary>
    static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    static string StatusTone(string value) => value.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "danger" : "success";

    /// <summary>
    /// Only the exact uppercase codes are mapped. Anything else, including a lowercase "i", goes
    /// through Value, so blanks show the dash and unknown codes display as they are.
    /// </summary>
    static string Effect(string value) => value switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "P" => "Pago",
        "N" => "Nómina",
        "R" => "Retenciones",
        _ => Value(value)
    };
}
