/*
 * Renders a read-only detail card for one CFDI document from the explorer, choosing the sections
 * to show from which parts of the document are filled in. The header, status badges, parties and
 * common fields always render. After them come either the invoice (Comprobante) tax block or the
 * payroll (Nomina) block, then concepts, fiscal values with movement, and counts of the relations
 * and balances in Result that match this document's UUID. An optional footer raises OpenDocument
 * with false for the XML view and true for the PDF view.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class CfdiExplorerDetail : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element the component emits, including those written
    /// as raw markup strings, so each element carries the same attribute.
    /// </summary>
    private const string Scope = "b-b71ocj1hzj";

    /// <summary>
    /// Required, and it is dereferenced without a null check by almost every computed property and
    /// by BuildRenderTree.
    /// </summary>
    [Parameter, EditorRequired] public CfdiExplorerDocument Document { get; set; } = default!;
    [Parameter, EditorRequired] public CfdiExplorerResult Result { get; set; } = new();
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Receives false from the "Ver XML" button and true from the "Ver PDF" button, so the parent
    /// uses the flag to pick the format.
    /// </summary>
    [Parameter] public EventCallback<bool> OpenDocument { get; set; }
    [Parameter] public bool ShowDocumentActions { get; set; } = true;

    /// <summary>
    /// Maps the single-letter voucher type to a Spanish label. Any other code is shown as it is,
    /// and a blank code becomes "—". For example, "T" displays as "T".
    /// </summary>
    private string EffectLabel => Document.Effect switch { "I" => "Ingreso", "E" => "Egreso", "P" => "Pago", "N" => "Nómina", "R" => "Retenciones", _ => Empty(Document.Effect) };
    /// <summary>
    /// Case-insensitive substring test, so "Cancelado" or "CANCELADA" give the danger tone. Every
    /// other status, including an empty one, gives success.
    /// </summary>
    private string StatusTone => Document.Status.Contains("cancel", StringComparison.OrdinalIgnoreCase) ? "danger" : "success";
    /// <summary>
    /// Passes the invoice when present, otherwise the payroll record, as an untyped object to the
    /// projection. The projection runs again on every read, and BuildRenderTree reads this twice.
    /// </summary>
    private IReadOnlyList<CfdiFiscalValue> PositiveValues => CfdiFiscalDetailProjection.PositiveValues(Document.Comprobante ?? (object?)Document.Nomina);
    /// <summary>
    /// Tax summary exists only for invoices, so a payroll-only document yields an empty list and
    /// the tax block never renders.
    /// </summary>
    private IReadOnlyList<CfdiFiscalValue> TaxSummaryValues => Document.Comprobante is null ? Array.Empty<CfdiFiscalValue>() : CfdiFiscalDetailProjection.TaxSummary(Document.Comprobante);
    /// <summary>
    /// Keeps a relation when this document is either its origin or its destination. A row pointing
    /// at itself on both ends is still counted once. The spread builds a concrete list, so Count
    /// works, but the filter reruns on each read.
    /// </summary>
    private IReadOnlyList<CalnoTia.VisorCFDI.HistorialRfcRelacion> Relations => [.. Result.Relaciones.Where(x => Same(x.UUID_Origen) || Same(x.UUID_Destino))];
    private IReadOnlyList<CalnoTia.VisorCFDI.HistorialRfcSaldoFactura> Balances => [.. Result.Saldos.Where(x => Same(x.UUID))];
    /// <summary>
    /// The order of the tuples is the display order, and each label doubles as the render key, so
    /// labels must stay unique. The period shows as year and two-digit month, e.g. Year 7, Month 3
    /// gives "7 / 03", and "—" when Year is zero or negative. Risk prefers the invoice's own value
    /// and falls back to Document.Risk.
    /// </summary>
    private IEnumerable<(string Label, string Value)> CommonFields => [("Fecha de emisión", Empty(Document.Date)), ("Serie y folio", $"{Empty(Document.Series)} / {Empty(Document.Folio)}"), ("Ejercicio y período", Document.Year > 0 ? $"{Document.Year} / {Document.Month:00}" : "—"), ("Moneda", Empty(Document.Currency)), ("Subtotal", Document.Subtotal.ToString("C2")), ("Descuento", Document.Discount.ToString("C2")), ("Método de pago", Empty(Document.Comprobante?.MetodoDePago ?? Document.Nomina?.MetodoDePago)), ("Forma de pago", Empty(Document.Comprobante?.FormaDePago ?? Document.Nomina?.FormaDePago)), ("Categoría de riesgo fiscal", Empty(Document.Comprobante?.Categoria)), ("Riesgo fiscal", Empty(FirstValue(Document.Comprobante?.RiesgoFiscal, Document.Risk))), ("Tipo de comprobante", EffectLabel), ("Origen de datos", Empty(Document.Comprobante?.Origen ?? Document.Nomina?.Origen))];
    /// <summary>
    /// Payroll rows carry no blank check on numeric fields, so zero days or zero salary display as
    /// formatted zeros rather than "—". Only the payment date uses the "—" sentinel, through Date.
    /// </summary>
    private static IEnumerable<(string Label, string Value)> PayrollFields(CalnoTia.VisorCFDI.HistorialRfcNomina row) => [("Fecha de pago", Date(row.NominaFechaPago)), ("Días pagados", row.NominaNumDiasPagados.ToString("N2")), ("Número de empleado", Empty(row.NominaReceptorNumEmpleado)), ("CURP", Empty(row.NominaReceptorCURP)), ("Departamento", Empty(row.NominaReceptorDepartamento)), ("Puesto", Empty(row.NominaReceptorPuesto)), ("Periodicidad", Empty(row.NominaReceptorPeriodicidadPago)), ("Registro patronal", Empty(row.NominaEmisorRegistroPatronal)), ("Salario base", row.NominaReceptorSalarioBaseCotApor.ToString("C2")), ("Salario diario integrado", row.NominaReceptorSalarioDiarioIntegrado.ToString("C2"))];
    /// <summary>
    /// Null never matches. Otherwise the comparison ignores case, so lowercase and uppercase UUIDs
    /// link the same records.
    /// </summary>
    private bool Same(string? value) => value?.Equals(Document.Uuid, StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// DateTime.MinValue is treated as "no date" and shown as "—". Any other value is formatted
    /// day/month/year.
    /// </summary>
    private static string Date(DateTime value) => value == DateTime.MinValue ? "—" : value.ToString("dd/MM/yyyy");
    /// <summary>
    /// Returns the first argument that is not null or whitespace, or null when none is. Callers
    /// wrap the result in Empty to get "—".
    /// </summary>
    private static string? FirstValue(params string?[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
    /// <summary>
    /// Blank input gives "—". Otherwise the value is parsed first with the current culture, then
    /// with the invariant culture, allowing a currency symbol. A number is re-rendered as currency
    /// in the current culture, and text that parses in neither culture, e.g. "abc", is returned
    /// unchanged.
    /// </summary>
    private static string CurrencyOrText(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : decimal.TryParse(value, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowCurrencySymbol, System.Globalization.CultureInfo.CurrentCulture, out var number) || decimal.TryParse(value, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowCurrencySymbol, System.Globalization.CultureInfo.InvariantCulture, out number) ? number.ToString("C2", System.Globalization.CultureInfo.CurrentCulture) : value!;
    /// <summary>
    /// Shared placeholder rule: null, empty or whitespace-only text displays as "—".
    /// </summary>
    private static string Empty(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!;

    /// <summary>
    /// Sequence numbers are fixed per source position and never reused, which lets the renderer
    /// diff the conditional sections correctly. Any new element needs its own unused number rather
    /// than renumbering the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "cfdi-explorer-detail");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, Scope);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, Scope);
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, Scope);
        // Kind picks only the heading text. Which detail block renders further down depends on
        // whether Comprobante or Nomina is set.
        builder.AddContent(9, Document.Kind == CfdiExplorerDocumentKind.Nomina ? "COMPROBANTE DE NÓMINA" : "COMPROBANTE FISCAL");
        builder.CloseElement();
        builder.OpenElement(10, "h3");
        builder.AddAttribute(11, Scope);
        builder.AddContent(12, Document.Uuid);
        builder.CloseElement();
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, Scope);
        builder.AddContent(15, Document.Direction);
        builder.AddMarkupContent(16, " · ");
        builder.AddContent(17, EffectLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");
        builder.OpenElement(19, "strong");
        builder.AddAttribute(20, "class", "detail-amount");
        builder.AddAttribute(21, Scope);
        // Formatted with the current culture's currency pattern, like every other C2 amount in
        // this card.
        builder.AddContent(22, Document.Total.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n    ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "detail-statuses");
        builder.AddAttribute(26, Scope);
        builder.OpenComponent<IconBadge>(27);
        builder.AddComponentParameter(28, "Tone", StatusTone);
        // Badge content is passed as a RenderFragment, so the status text is evaluated when the
        // badge renders its child content.
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddContent(30, Empty(Document.Status))));
        builder.CloseComponent();
        builder.AddMarkupContent(31, "\n        ");
        builder.OpenComponent<IconBadge>(32);
        builder.AddComponentParameter(33, "Tone", "accent");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content => content.AddContent(35, Document.Direction)));
        builder.CloseComponent();
        // The risk badge appears only when Document.Risk has visible text. The "Riesgo fiscal"
        // field below shows "—" in that case.
        if (!string.IsNullOrWhiteSpace(Document.Risk))
        {
            builder.OpenComponent<IconBadge>(36);
            builder.AddComponentParameter(37, "Tone", "danger");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(content => content.AddContent(39, Document.Risk)));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n    ");

        builder.OpenElement(41, "section");
        builder.AddAttribute(42, "class", "detail-parties");
        builder.AddAttribute(43, Scope);
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, Scope);
        // Raw markup bypasses AddAttribute, so the scope attribute is interpolated into the tag by
        // hand to keep it identical to the other elements.
        builder.AddMarkupContent(46, $"<span {Scope}>EMISOR</span>");
        builder.OpenElement(47, "strong");
        builder.AddAttribute(48, Scope);
        builder.AddContent(49, Empty(Document.IssuerName));
        builder.CloseElement();
        builder.OpenElement(50, "small");
        builder.AddAttribute(51, Scope);
        builder.AddContent(52, Empty(Document.IssuerRfc));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n        ");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, Scope);
        builder.AddMarkupContent(56, $"<span {Scope}>RECEPTOR</span>");
        builder.OpenElement(57, "strong");
        builder.AddAttribute(58, Scope);
        builder.AddContent(59, Empty(Document.ReceiverName));
        builder.CloseElement();
        builder.OpenElement(60, "small");
        builder.AddAttribute(61, Scope);
        builder.AddContent(62, Empty(Document.ReceiverRfc));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n\n    ");

        builder.OpenElement(64, "section");
        builder.AddAttribute(65, "class", "detail-section");
        builder.AddAttribute(66, Scope);
        builder.AddMarkupContent(67, $"<h4 {Scope}>Información del comprobante</h4>\n        ");
        builder.OpenElement(68, "dl");
        builder.AddAttribute(69, "class", "detail-grid");
        builder.AddAttribute(70, Scope);
        // Enumerates the field tuple list built from the current Document on this render.
        foreach (var field in CommonFields)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, Scope);
            // The label is the diff key, so two fields with the same label would be a duplicate
            // sibling key, which the renderer rejects.
            builder.SetKey(field.Label);
            builder.OpenElement(73, "dt");
            builder.AddAttribute(74, Scope);
            builder.AddContent(75, field.Label);
            builder.CloseElement();
            builder.OpenElement(76, "dd");
            builder.AddAttribute(77, Scope);
            builder.AddContent(78, field.Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The invoice block takes priority. The payroll block renders only when there is no
        // invoice, so a document with both shows only the invoice data here.
        if (Document.Comprobante is { } comprobante)
        {
            builder.OpenElement(79, "section");
            builder.AddAttribute(80, "class", "detail-section");
            builder.AddAttribute(81, Scope);
            builder.AddMarkupContent(82, $"<h4 {Scope}>Resumen fiscal</h4>");
            // Reading Count and then enumerating calls the tax projection twice in the same
            // render.
            if (TaxSummaryValues.Count > 0)
            {
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "tax-summary");
                builder.AddAttribute(85, Scope);
                foreach (var tax in TaxSummaryValues)
                {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, Scope);
                    // The projection's Key identifies each row across renders and must be unique
                    // within the summary.
                    builder.SetKey(tax.Key);
                    builder.OpenElement(88, "span");
                    builder.AddAttribute(89, Scope);
                    builder.AddContent(90, tax.Label);
                    builder.CloseElement();
                    builder.OpenElement(91, "strong");
                    builder.AddAttribute(92, Scope);
                    builder.AddContent(93, tax.Display);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // Shown instead of the summary grid when the invoice has no tax amounts to list.
                builder.AddMarkupContent(94, $"<p class=\"grid-empty\" {Scope}>El comprobante no contiene importes fiscales con movimiento.</p>");
            }
            builder.OpenElement(95, "dl");
            builder.AddAttribute(96, "class", "detail-grid compact");
            builder.AddAttribute(97, Scope);
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, Scope);
            builder.AddMarkupContent(100, $"<dt {Scope}>Validación de importes</dt>");
            builder.OpenElement(101, "dd");
            builder.AddAttribute(102, Scope);
            // Validation text may be a number or free text, so it goes through CurrencyOrText
            // instead of plain C2 formatting.
            builder.AddContent(103, CurrencyOrText(comprobante.ValidacionImportes));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n                ");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, Scope);
            builder.AddMarkupContent(107, $"<dt {Scope}>Diferencia detectada</dt>");
            builder.OpenElement(108, "dd");
            // A non-zero difference, positive or negative, adds the alert class. A null value
            // makes the renderer omit the class attribute entirely.
            builder.AddAttribute(109, "class", comprobante.DiferenciaValidacion != 0m ? "value-alert" : null);
            builder.AddAttribute(110, Scope);
            builder.AddContent(111, comprobante.DiferenciaValidacion.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(112, "\n                ");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, Scope);
            builder.AddMarkupContent(115, $"<dt {Scope}>Régimen emisor</dt>");
            builder.OpenElement(116, "dd");
            builder.AddAttribute(117, Scope);
            builder.AddContent(118, Empty(comprobante.EmisorRegimenFiscal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n                ");
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, Scope);
            builder.AddMarkupContent(122, $"<dt {Scope}>Uso CFDI receptor</dt>");
            builder.OpenElement(123, "dd");
            builder.AddAttribute(124, Scope);
            builder.AddContent(125, Empty(comprobante.ReceptorUsoCFDI));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Document.Nomina is { } nomina)
        {
            builder.OpenElement(126, "section");
            builder.AddAttribute(127, "class", "detail-section");
            builder.AddAttribute(128, Scope);
            builder.AddMarkupContent(129, $"<h4 {Scope}>Información laboral y de pago</h4>\n            ");
            builder.OpenElement(130, "dl");
            builder.AddAttribute(131, "class", "detail-grid");
            builder.AddAttribute(132, Scope);
            // PayrollFields is static and builds its tuples from the row alone, independent of the
            // Document-level fields above.
            foreach (var field in PayrollFields(nomina))
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, Scope);
                builder.SetKey(field.Label);
                builder.OpenElement(135, "dt");
                builder.AddAttribute(136, Scope);
                builder.AddContent(137, field.Label);
                builder.CloseElement();
                builder.OpenElement(138, "dd");
                builder.AddAttribute(139, Scope);
                builder.AddContent(140, field.Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Concepts arrive as a single prebuilt string and render as plain text, so any markup in
        // it is encoded rather than interpreted.
        if (!string.IsNullOrWhiteSpace(Document.Concepts))
        {
            builder.OpenElement(141, "section");
            builder.AddAttribute(142, "class", "detail-section detail-concepts");
            builder.AddAttribute(143, Scope);
            builder.AddMarkupContent(144, $"<h4 {Scope}>Conceptos</h4>\n            ");
            builder.OpenElement(145, "p");
            builder.AddAttribute(146, Scope);
            builder.AddContent(147, Document.Concepts);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The projection uses the invoice when present, otherwise the payroll data, and the
        // section is skipped when it returns nothing.
        if (PositiveValues.Count > 0)
        {
            builder.OpenElement(148, "section");
            builder.AddAttribute(149, "class", "detail-section");
            builder.AddAttribute(150, Scope);
            builder.AddMarkupContent(151, $"<h4 {Scope}>Valores con movimiento</h4>\n            ");
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "fiscal-values");
            builder.AddAttribute(154, Scope);
            foreach (var value in PositiveValues)
            {
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, Scope);
                // Keys come from the projection and must be unique among the rendered values.
                builder.SetKey(value.Key);
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, Scope);
                builder.AddContent(159, value.Label);
                builder.CloseElement();
                builder.OpenElement(160, "strong");
                builder.AddAttribute(161, Scope);
                builder.AddContent(162, value.Display);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The section appears if either list has a match, so one count may read 0. Each Count call
        // here and below reruns its filter over Result.
        if (Relations.Count > 0 || Balances.Count > 0)
        {
            builder.OpenElement(163, "section");
            builder.AddAttribute(164, "class", "detail-section related-summary");
            builder.AddAttribute(165, Scope);
            builder.AddMarkupContent(166, $"<h4 {Scope}>Vínculos localizados</h4>\n            ");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, Scope);
            builder.OpenElement(169, "span");
            builder.AddAttribute(170, Scope);
            // N0 adds digit grouping with no decimals, e.g. 1234 shows as 1,234 under a culture
            // that groups with commas.
            builder.AddContent(171, Relations.Count.ToString("N0"));
            builder.CloseElement();
            builder.AddContent(172, " relaciones de pago o CFDI relacionados");
            builder.CloseElement();
            builder.AddMarkupContent(173, "\n            ");
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, Scope);
            builder.OpenElement(176, "span");
            builder.AddAttribute(177, Scope);
            // Counts balance rows whose UUID matches this document, using the same
            // case-insensitive rule as relations.
            builder.AddContent(178, Balances.Count.ToString("N0"));
            builder.CloseElement();
            builder.AddContent(179, " registros de saldo asociados");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Hosts that embed the card without actions set this false, which removes both buttons and
        // their callbacks.
        if (ShowDocumentActions)
        {
            builder.OpenElement(180, "footer");
            builder.AddAttribute(181, Scope);
            builder.OpenComponent<IconButton>(182);
            // Both buttons follow the same Busy flag, so the parent can block repeat requests
            // while a document is loading.
            builder.AddComponentParameter(183, "Disabled", Busy);
            builder.AddComponentParameter(184, "Icon", "folder");
            // Creating the callback with this as receiver makes the component re-render after the
            // parent's handler completes.
            builder.AddComponentParameter(185, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDocument.InvokeAsync(false)));
            builder.AddAttribute(186, "ChildContent", (RenderFragment)(content => content.AddContent(187, "Ver XML")));
            builder.CloseComponent();
            builder.AddMarkupContent(188, "\n            ");
            builder.OpenComponent<IconButton>(189);
            builder.AddComponentParameter(190, "Disabled", Busy);
            builder.AddComponentParameter(191, "Variant", "primary");
            builder.AddComponentParameter(192, "Icon", "desktop");
            builder.AddComponentParameter(193, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDocument.InvokeAsync(true)));
            builder.AddAttribute(194, "ChildContent", (RenderFragment)(content => content.AddContent(195, "Ver PDF")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Closes the outer article opened at the start. Every Open call above must be matched by a
        // Close in the same branch, or the tree nests wrongly.
        builder.CloseElement();
    }
}
