/*
 * Renders one download request as a card and performs no action itself. A header shows the status,
 * direction and request id next to a badge with the query type, and a definition list shows the
 * request time, voucher type, date range, CFDI count and direction. An optional message and a
 * footer of buttons follow; the buttons pass the Request back to the parent through the Detail or
 * Process callbacks. The private properties derive their display strings from Request on every
 * render, and Busy disables every button at once.
 */
using ObleNo.Application.Downloads;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;
public class WsSatRequestCard : ComponentBase
{
    /// <summary>
    /// Added as a bare, valueless attribute to every element the card writes, including those
    /// inside raw markup strings, so that selectors keyed on it match this card's elements.
    /// </summary>
    private const string Scope = "b-ra2om1ztgf";

    /// <summary>
    /// Every render reads members of Request without a null check, so the parent must always supply
    /// it; the default! only silences the nullable warning.
    /// </summary>
    [Parameter, EditorRequired]
    public WsSatRequestRow Request { get; set; } = default!;

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<WsSatRequestRow> Process { get; set; }

    [Parameter]
    public EventCallback<WsSatRequestRow> Detail { get; set; }

    /// <summary>
    /// Lower-cases the status and replaces spaces with hyphens for the data-status attribute, so
    /// "En Proceso" becomes "en-proceso".
    /// </summary>
    private string StatusKey => Request.WsSatEstadoSolicitud.ToLowerInvariant().Replace(" ", "-");
    private string VoucherLabel => Request.TipoDeComprobante switch
    {
        "I" => "Ingreso",
        "E" => "Egreso",
        "P" => "Pago",
        "N" => "Nómina",
        "T" => "Traslado",
        _ => "Todos"
    };

    /// <summary>
    /// Parses with the current culture; if parsing fails, the raw text is shown unchanged instead
    /// of throwing.
    /// </summary>
    private string RequestedAt => DateTime.TryParse(Request.FechaSolicitud, out var value)
        ? value.ToString("dd/MM/yyyy HH:mm")
        : Request.FechaSolicitud;

    /// <summary>
    /// Sequence numbers are fixed per source position and increase down the method, so the renderer
    /// can match elements between renders; the conditional blocks keep their own numbers for the
    /// same reason.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "ws-request-card");
        builder.AddAttribute(2, "data-status", StatusKey);
        builder.AddAttribute(3, Scope);

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "ws-request-card-header");
        builder.AddAttribute(6, Scope);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, Scope);

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "ws-request-status");
        builder.AddAttribute(11, Scope);
        builder.AddContent(12, Request.WsSatEstadoSolicitud);
        builder.CloseElement();

        builder.OpenElement(14, "h2");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, Request.Direction);
        builder.CloseElement();

        builder.OpenElement(18, "small");
        builder.AddAttribute(19, Scope);
        // A blank or whitespace id shows a placeholder, so the line is never empty.
        builder.AddContent(20, string.IsNullOrWhiteSpace(Request.IdSolicitud) ? "Solicitud en registro" : Request.IdSolicitud);
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<IconBadge>(22);
        // Pending requests get the primary tone and all others the neutral tone.
        builder.AddComponentParameter(23, "Tone", Request.IsPending ? "primary" : "neutral");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(badge => badge.AddContent(25, Request.TipoDeConsulta)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(27, "dl");
        builder.AddAttribute(28, "class", "ws-request-metrics");
        builder.AddAttribute(29, Scope);

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, Scope);
        // Raw markup bypasses the attribute calls, so the scope attribute has to be written into
        // the string by hand.
        builder.AddMarkupContent(32, $"<dt {Scope}>Solicitado</dt>");
        builder.OpenElement(33, "dd");
        builder.AddAttribute(34, Scope);
        builder.AddContent(35, RequestedAt);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, Scope);
        builder.AddMarkupContent(39, $"<dt {Scope}>Tipo</dt>");
        builder.OpenElement(40, "dd");
        builder.AddAttribute(41, Scope);
        builder.AddContent(42, VoucherLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, Scope);
        builder.AddMarkupContent(46, $"<dt {Scope}>Fecha solicitud</dt>");
        builder.OpenElement(47, "dd");
        builder.AddAttribute(48, Scope);
        builder.AddContent(49, "Desde: ");
        builder.AddContent(50, Request.FechaInicial.ToString("dd/MM/yyyy"));
        builder.AddContent(51, " ");
        builder.AddContent(52, Request.TiempoInicial);
        // Inserts a line break so the start and end of the range sit on separate lines.
        builder.AddMarkupContent(53, $"<br {Scope}>Hasta: ");
        builder.AddContent(54, Request.FechaFinal.ToString("dd/MM/yyyy"));
        builder.AddContent(55, " ");
        builder.AddContent(56, Request.TiempoFinal);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, Scope);
        builder.AddMarkupContent(60, $"<dt {Scope}>N° CFDI(s)</dt>");
        builder.OpenElement(61, "dd");
        builder.AddAttribute(62, "class", "ws-request-number");
        builder.AddAttribute(63, Scope);
        // "N0" adds group separators with no decimals, so 12345 shows as "12,345" under an English
        // culture.
        builder.AddContent(64, Request.NumeroCFDIs.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, Scope);
        builder.AddMarkupContent(68, $"<dt {Scope}>Tipo consulta</dt>");
        builder.OpenElement(69, "dd");
        builder.AddAttribute(70, Scope);
        builder.AddContent(71, Request.Direction);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The paragraph is omitted entirely when the message is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(Request.Mensaje))
        {
            builder.OpenElement(72, "p");
            builder.AddAttribute(73, "class", "ws-request-message");
            builder.AddAttribute(74, Scope);
            builder.AddContent(75, Request.Mensaje);
            builder.CloseElement();
        }

        builder.OpenElement(76, "footer");
        builder.AddAttribute(77, "class", "ws-request-card-actions");
        builder.AddAttribute(78, Scope);

        builder.OpenComponent<IconButton>(79);
        builder.AddComponentParameter(80, "Variant", "secondary");
        builder.AddComponentParameter(81, "Icon", "layers");
        builder.AddComponentParameter(82, "aria-label", "Ver detalle");
        builder.AddComponentParameter(83, "title", "Ver detalle");
        // Busy disables the detail button and both optional buttons together, which stops repeat
        // clicks while the parent is working.
        builder.AddComponentParameter(84, "Disabled", Busy);
        // The lambda reads Request when it is clicked, so it sends whatever row the card holds at
        // that moment.
        builder.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Detail.InvokeAsync(Request)));
        builder.AddAttribute(86, "ChildContent", (RenderFragment)(content => content.AddContent(87, "Ver detalle")));
        builder.CloseComponent();

        // Shown only when the request reports that its status can be refreshed.
        if (Request.CanRefresh)
        {
            builder.OpenComponent<IconButton>(88);
            builder.AddComponentParameter(89, "Variant", "secondary");
            builder.AddComponentParameter(90, "Icon", "arrow");
            builder.AddComponentParameter(91, "aria-label", "Actualizar estatus");
            builder.AddComponentParameter(92, "title", "Actualizar estatus");
            builder.AddComponentParameter(93, "Disabled", Busy);
            // The refresh button and the download button both invoke Process; the parent tells
            // them apart through the state of the row it receives.
            builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Process.InvokeAsync(Request)));
            builder.AddAttribute(95, "ChildContent", (RenderFragment)(content => content.AddContent(96, "Actualizar estatus")));
            builder.CloseComponent();
        }

        // This block is separate from the refresh check, so both buttons can appear together if
        // the row allows both.
        if (Request.CanDownload)
        {
            builder.OpenComponent<IconButton>(97);
            builder.AddComponentParameter(98, "Variant", "primary");
            builder.AddComponentParameter(99, "Icon", "cloud");
            builder.AddComponentParameter(100, "aria-label", "Descargar paquetes");
            builder.AddComponentParameter(101, "title", "Descargar paquetes");
            builder.AddComponentParameter(102, "Disabled", Busy);
            builder.AddComponentParameter(103, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Process.InvokeAsync(Request)));
            builder.AddAttribute(104, "ChildContent", (RenderFragment)(content => content.AddContent(105, "Descargar paquetes")));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.CloseElement();
    }
}
