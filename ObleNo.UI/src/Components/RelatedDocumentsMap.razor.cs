/*
 * Renders an interactive map of CFDI origin documents, each grouped with its related documents,
 * plus headline counts and an inspector panel for the current selection. When the parent assigns a
 * new `Rows` list, `OnParametersSet` rebuilds `Groups` through the projector and selects the first
 * origin. Clicks on an origin or a related row update `selected` and raise `SelectedUuid` so the
 * parent can load that document. The parent then supplies `Busy`, `DetailDocument` and
 * `DetailResult`, and the inspector shows the full detail only when the document's UUID matches
 * the selection, ignoring case. The footer buttons raise `OpenSelectedDocument`, with false for
 * XML and true for PDF.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class RelatedDocumentsMap : ComponentBase
{
    /// <summary>
    /// Grouping is recomputed only when a different list instance is assigned, because
    /// `OnParametersSet` compares by reference. Changing the same list in place does not rebuild
    /// `Groups` or reset the selection.
    /// </summary>
    [Parameter] public IReadOnlyList<oVisorCfdiDocumentosRelacionados> Rows { get; set; } = [];
    /// <summary>
    /// While true, the inspector shows a loader instead of detail, and both open buttons are
    /// disabled.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Used only together with a `DetailDocument` whose UUID matches the selection. Otherwise any
    /// detail from an earlier selection is not shown.
    /// </summary>
    [Parameter] public CfdiExplorerResult? DetailResult { get; set; }
    /// <summary>
    /// A matching UUID alone is enough to override the row's status and effect in the inspector and
    /// to show the XML/PDF footer. The full detail panel also needs `DetailResult`.
    /// </summary>
    [Parameter] public CfdiExplorerDocument? DetailDocument { get; set; }
    /// <summary>
    /// Raised with `group.Key` for an origin and with the row's `UUID` for a related document.
    /// </summary>
    [Parameter] public EventCallback<string> SelectedUuid { get; set; }
    /// <summary>
    /// Carries only the format flag, not a UUID. The parent must rely on the UUID it last received
    /// through `SelectedUuid`.
    /// </summary>
    [Parameter] public EventCallback<bool> OpenSelectedDocument { get; set; }

    /// <summary>
    /// Always derived from `Rows` in `OnParametersSet` and never assigned by the parent.
    /// </summary>
    private IReadOnlyList<RelatedDocumentChain> Groups = [];
    private IReadOnlyList<oVisorCfdiDocumentosRelacionados>? previousRows;
    /// <summary>
    /// Null only when `Groups` is empty after a rebuild. Otherwise it points at objects from the
    /// current `Groups` instance.
    /// </summary>
    private RelatedSelection? selected;

    /// <summary>
    /// Example: one group with three relations, one of them "Cancelado", gives 3 related, 2 active
    /// and 1 cancelled. `IsCancelled` is a yes/no test, so active plus cancelled always equals the
    /// related count.
    /// </summary>
    private int RelatedCount => Groups.Sum(x => x.Relations.Count);
    private int ActiveCount => Groups.Sum(x => x.Relations.Count(relation => !IsCancelled(relation.EstadoComprobante)));
    private int CancelledCount => Groups.Sum(x => x.Relations.Count(relation => IsCancelled(relation.EstadoComprobante)));

    /// <summary>
    /// The render tree is built by hand, so every sequence number is a fixed constant at its call
    /// site. Inside the loops the same numbers repeat on each iteration, and `SetKey` lets the diff
    /// match repeated elements by key instead of by position. Inserting a call without a unique
    /// sequence number can confuse the diff.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "related-map");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "related-map-heading");
        builder.AddMarkupContent(4, "<div><span>MAPA DOCUMENTAL</span><h2>Origen, relación y estado del CFDI</h2><p>Selecciona un UUID relacionado para revisar su vínculo con el ingreso origen.</p></div>");
        builder.OpenElement(5, "small");
        // The heading and KPI strip are rendered from `Groups` before the empty check, so with no
        // rows they show zeros.
        builder.AddContent(6, Groups.Count.ToString("N0"));
        builder.AddContent(7, " comprobantes origen · ");
        builder.AddContent(8, RelatedCount.ToString("N0"));
        builder.AddContent(9, " relaciones");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "related-map-kpis");

        builder.OpenElement(12, "div");
        builder.AddMarkupContent(13, "<span>CFDI origen</span>");
        builder.OpenElement(14, "strong");
        builder.AddContent(15, Groups.Count.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddMarkupContent(17, "<span>Documentos vinculados</span>");
        builder.OpenElement(18, "strong");
        builder.AddContent(19, RelatedCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "data-tone", "success");
        builder.AddMarkupContent(22, "<span>Relaciones vigentes</span>");
        builder.OpenElement(23, "strong");
        builder.AddContent(24, ActiveCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "data-tone", "danger");
        builder.AddMarkupContent(27, "<span>Relaciones canceladas</span>");
        builder.OpenElement(28, "strong");
        builder.AddContent(29, CancelledCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The empty message depends on `Rows`, not on `Groups`. If rows exist but the projector
        // yields no groups, the workspace renders with an empty list and no inspector.
        if (Rows.Count == 0)
        {
            builder.AddMarkupContent(30, "<p class=\"grid-empty\">No existen documentos relacionados para construir el mapa.</p>");
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "related-map-workspace");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "related-map-list");
            builder.AddAttribute(35, "aria-label", "Relaciones documentales");

            foreach (var group in Groups)
            {
                builder.OpenElement(36, "article");
                builder.AddAttribute(37, "class", "related-map-group");
                builder.AddAttribute(38, "data-effect", EffectTone(group.Origin.TipoDeComprobante));
                builder.AddAttribute(39, "data-cancelled", IsCancelled(group.Origin.EstadoComprobante));
                // Group keys must be unique among sibling articles, because Blazor throws when
                // siblings share a key.
                builder.SetKey(group.Key);

                builder.OpenElement(40, "div");
                // When the origin is not selected, the concatenation with null leaves just
                // "related-origin " as the class.
                builder.AddAttribute(41, "class", "related-origin " + (IsOriginSelected(group) ? "selected" : null));

                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "class", "related-origin-select");
                builder.AddAttribute(45, "aria-label", "Seleccionar origen " + group.Key);
                // The lambda captures this iteration's `group`, because a C# foreach variable is
                // fresh on each pass. Each button therefore selects its own group.
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOrigin(group)));

                builder.OpenElement(47, "span");
                builder.AddAttribute(48, "class", "related-node-icon");
                builder.OpenComponent<IconGlyph>(49);
                builder.AddComponentParameter(50, "Name", "folder");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "related-origin-copy");
                // This label is fixed markup. The origin's actual status is rendered separately in
                // the `b` element below.
                builder.AddMarkupContent(53, "<small>CFDI ORIGEN · INGRESO VIGENTE</small>");
                builder.OpenElement(54, "strong");
                builder.AddContent(55, Short(group.Key));
                builder.CloseElement();
                builder.OpenElement(56, "em");
                builder.AddContent(57, Empty(group.Origin.EmisorRFC));
                builder.AddContent(58, " → ");
                builder.AddContent(59, Empty(group.Origin.ReceptorRFC));
                builder.CloseElement();
                builder.OpenElement(60, "em");
                builder.AddContent(61, Empty(group.Origin.FechaCFDI));
                builder.AddContent(62, " · ");
                builder.AddContent(63, Money(group.Origin.Total));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(64, "b");
                builder.AddContent(65, Status(group.Origin.EstadoComprobante));
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "related-connector");
                builder.AddMarkupContent(68, "<span></span>");
                builder.OpenElement(69, "small");
                builder.AddContent(70, group.Relations.Count);
                builder.AddContent(71, " relación");
                // Builds the Spanish plural: 1 gives "1 relación", while 0 or 2 give "0
                // relaciones" or "2 relaciones".
                builder.AddContent(72, group.Relations.Count == 1 ? "" : "es");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "related-targets");

                foreach (var relation in group.Relations)
                {
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "type", "button");
                    builder.AddAttribute(77, "class", "related-target " + (IsRelationSelected(group, relation) ? "selected" : null));
                    builder.AddAttribute(78, "aria-label", "Seleccionar relacionado " + relation.UUID);
                    builder.AddAttribute(79, "data-effect", EffectTone(relation.TipoDeComprobante));
                    builder.AddAttribute(80, "data-cancelled", IsCancelled(relation.EstadoComprobante));
                    builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRelation(group, relation)));
                    // Keyed by UUID, so two relations with the same UUID inside one group would
                    // make Blazor throw on duplicate keys.
                    builder.SetKey(relation.UUID);

                    builder.OpenElement(82, "span");
                    builder.OpenElement(83, "small");
                    builder.AddContent(84, RelationLabel(relation.TipoRelacion));
                    builder.AddContent(85, " · ");
                    builder.AddContent(86, EffectLabel(relation.TipoDeComprobante));
                    builder.CloseElement();
                    builder.OpenElement(87, "strong");
                    builder.AddContent(88, Short(relation.UUID));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(89, "em");
                    builder.AddContent(90, Status(relation.EstadoComprobante));
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Reads the field once so the whole inspector is built from a single selection, even
            // if a handler reassigns `selected` later.
            var current = selected;
            if (current is not null)
            {
                var origin = current.Group.Origin;
                // For an origin selection, `Link` is the origin itself, but this reads
                // `origin.UUID` directly. A relation uses the row's UUID.
                var uuid = current.IsOrigin ? origin.UUID : current.Link.UUID;
                var detailMatches = DetailDocument?.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase) ?? false;
                // When the loaded document matches, its status and effect win over the row's
                // values. Example: a row still marked "Vigente" shows as cancelled if the fetched
                // document's status contains "cancel".
                var selectedStatus = detailMatches
                    ? DetailDocument!.Status
                    : current.IsOrigin ? origin.EstadoComprobante : current.Link.EstadoComprobante;
                var selectedEffect = detailMatches
                    ? DetailDocument!.Effect
                    : current.IsOrigin ? origin.TipoDeComprobante : current.Link.TipoDeComprobante;

                builder.OpenElement(91, "aside");
                builder.AddAttribute(92, "class", "related-map-inspector");
                builder.AddAttribute(93, "data-effect", EffectTone(selectedEffect));
                builder.AddAttribute(94, "data-cancelled", IsCancelled(selectedStatus));
                // Keying by the selection key means a new selection produces a fresh inspector
                // subtree and fresh child components, instead of patching the previous document's
                // ones.
                builder.SetKey(current.Key);

                builder.OpenElement(95, "header");
                builder.OpenElement(96, "div");
                builder.OpenElement(97, "small");
                builder.AddContent(98, current.IsOrigin ? "CFDI ORIGEN" : "DOCUMENTO RELACIONADO");
                builder.CloseElement();
                builder.OpenElement(99, "h3");
                builder.AddContent(100, current.IsOrigin ? "Ingreso vigente" : RelationLabel(current.Link.TipoRelacion));
                builder.CloseElement();
                builder.OpenElement(101, "p");
                builder.AddContent(102, Short(uuid));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenComponent<IconBadge>(103);
                builder.AddComponentParameter(104, "Tone", StatusTone(selectedStatus));
                builder.AddAttribute(105, "ChildContent", (RenderFragment)(content => content.AddContent(106, Status(selectedStatus))));
                builder.CloseComponent();
                builder.CloseElement();

                // The origin-to-related route is drawn only for related documents. An origin
                // selection has nothing upstream to show.
                if (!current.IsOrigin)
                {
                    builder.OpenElement(107, "section");
                    builder.AddAttribute(108, "class", "related-route");

                    builder.OpenElement(109, "div");
                    builder.AddMarkupContent(110, "<small>CFDI ORIGEN · INGRESO</small>");
                    builder.OpenElement(111, "strong");
                    builder.AddContent(112, Short(origin.UUID));
                    builder.CloseElement();
                    builder.OpenElement(113, "span");
                    builder.AddContent(114, Status(origin.EstadoComprobante));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenComponent<IconGlyph>(115);
                    builder.AddComponentParameter(116, "Name", "arrow");
                    builder.CloseComponent();

                    builder.OpenElement(117, "div");
                    builder.OpenElement(118, "small");
                    builder.AddContent(119, EffectLabel(current.Link.TipoDeComprobante));
                    builder.AddContent(120, " RELACIONADO");
                    builder.CloseElement();
                    builder.OpenElement(121, "strong");
                    builder.AddContent(122, Short(current.Link.UUID));
                    builder.CloseElement();
                    builder.OpenElement(123, "span");
                    builder.AddContent(124, Status(current.Link.EstadoComprobante));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "related-inspector-scroll");
                // Busy takes precedence, so the loader replaces detail even when matching detail
                // is already present.
                if (Busy)
                {
                    builder.OpenComponent<IconLoader>(127);
                    builder.AddComponentParameter(128, "Label", "Consultando el comprobante seleccionado…");
                    builder.CloseComponent();
                }
                else if (DetailResult is { } result &&
                         DetailDocument is { } document &&
                         document.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase))
                {
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "related-exact-detail");
                    builder.AddAttribute(131, "data-cancelled", IsCancelled(document.Status));
                    builder.OpenComponent<CfdiExplorerDetail>(132);
                    builder.AddComponentParameter(133, "Document", document);
                    builder.AddComponentParameter(134, "Result", result);
                    builder.AddComponentParameter(135, "Busy", Busy);
                    builder.AddComponentParameter(136, "ShowDocumentActions", false);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    // Reached when not busy and no matching detail is loaded. This includes the
                    // default selection made in `OnParametersSet`, which is never announced to the
                    // parent.
                    builder.AddMarkupContent(137, "<p class=\"grid-empty\">Selecciona nuevamente el comprobante para consultar su información fiscal.</p>");
                }
                builder.CloseElement();

                // The footer checks only the document's UUID, not `DetailResult`. It can therefore
                // appear during a reload, with its buttons disabled through `Busy`.
                if (DetailDocument?.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    builder.OpenElement(138, "footer");
                    builder.AddAttribute(139, "class", "related-fixed-actions");

                    builder.OpenComponent<IconButton>(140);
                    builder.AddComponentParameter(141, "Disabled", Busy);
                    builder.AddComponentParameter(142, "Icon", "folder");
                    // False requests the XML view. The PDF button below passes true.
                    builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSelectedDocument.InvokeAsync(false)));
                    builder.AddAttribute(144, "ChildContent", (RenderFragment)(content => content.AddContent(145, "Ver XML")));
                    builder.CloseComponent();

                    builder.OpenComponent<IconButton>(146);
                    builder.AddComponentParameter(147, "Disabled", Busy);
                    builder.AddComponentParameter(148, "Variant", "primary");
                    builder.AddComponentParameter(149, "Icon", "desktop");
                    builder.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSelectedDocument.InvokeAsync(true)));
                    builder.AddAttribute(151, "ChildContent", (RenderFragment)(content => content.AddContent(152, "Ver PDF")));
                    builder.CloseComponent();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // If the parent re-renders with the same list instance, the current selection is kept.
        // Only a new instance regroups the rows and resets the selection.
        if (ReferenceEquals(previousRows, Rows)) return;
        previousRows = Rows;
        Groups = RelatedDocumentChainProjector.Build(Rows);
        // Falls back to the first group's origin without raising `SelectedUuid`. The inspector
        // therefore waits for the parent to supply matching detail.
        selected = Groups.FirstOrDefault() is { } group
            ? new RelatedSelection(group, group.Origin, IsOrigin: true)
            : null;
    }

    /// <summary>
    /// The selection is set before awaiting the parent, so the highlight and inspector header
    /// switch immediately. The callback is created with `this` as receiver, so the component
    /// re-renders after the handler finishes.
    /// </summary>
    private async Task SelectOrigin(RelatedDocumentChain group)
    {
        selected = new RelatedSelection(group, group.Origin, IsOrigin: true);
        await SelectedUuid.InvokeAsync(group.Key);
    }

    /// <summary>
    /// Same flow as `SelectOrigin`, but it reports the row's UUID and marks the selection as a
    /// relation.
    /// </summary>
    private async Task SelectRelation(
        RelatedDocumentChain group,
        oVisorCfdiDocumentosRelacionados row)
    {
        selected = new RelatedSelection(group, row, IsOrigin: false);
        await SelectedUuid.InvokeAsync(row.UUID);
    }

    /// <summary>
    /// Compares by reference against the current `Groups` instance. This stays valid because every
    /// rebuild also replaces `selected`.
    /// </summary>
    private bool IsOriginSelected(RelatedDocumentChain group) =>
        selected is { IsOrigin: true } current &&
        ReferenceEquals(current.Group, group);

    /// <summary>
    /// Matching the row by reference keeps two rows with equal UUIDs in one group apart. Only the
    /// clicked row is highlighted.
    /// </summary>
    private bool IsRelationSelected(
        RelatedDocumentChain group,
        oVisorCfdiDocumentosRelacionados row) =>
        selected is { IsOrigin: false } current &&
        ReferenceEquals(current.Group, group) &&
        ReferenceEquals(current.Link, row);

    /// <summary>
    /// For an origin selection, `Link` holds `Group.Origin`, so status and effect can be read the
    /// same way in both cases.
    /// </summary>
    private sealed record RelatedSelection(
        RelatedDocumentChain Group,
        oVisorCfdiDocumentosRelacionados Link,
        bool IsOrigin)
    {
        /// <summary>
        /// Example: group key "ABC" gives "origin|ABC" for the origin, and relation UUID "XYZ"
        /// gives "relation|ABC|XYZ". The prefixes keep origin and relation keys distinct.
        /// </summary>
        public string Key =>
            IsOrigin
                ? $"origin|{Group.Key}"
                : $"relation|{Group.Key}|{Link.UUID}";
    }

    /// <summary>
    /// Substring test ignoring case, so "Cancelado", "CANCELADO" and "En proceso de cancelación"
    /// all count as cancelled. Null or other text counts as active.
    /// </summary>
    private static bool IsCancelled(string? status) =>
        status?.Contains("cancel", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// There are only two tones: anything not cancelled, including a missing status, is "success".
    /// </summary>
    private static string StatusTone(string? status) =>
        IsCancelled(status) ? "danger" : "success";

    private static string Status(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Sin estatus" : value;

    private static string RelationLabel(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Documento relacionado" : value;

    /// <summary>
    /// Trims and uppercases first, so " e " maps to "expense". "I", null and any unknown code all
    /// fall through to "income".
    /// </summary>
    private static string EffectTone(string? value) =>
        value?.Trim().ToUpperInvariant() switch
        {
            "E" => "expense",
            "P" => "payment",
            "N" => "payroll",
            _ => "income"
        };

    /// <summary>
    /// Unknown codes are shown unchanged and untrimmed, while a blank value becomes "—" through
    /// `Empty`.
    /// </summary>
    private static string EffectLabel(string? value) =>
        value?.Trim().ToUpperInvariant() switch
        {
            "I" => "Ingreso",
            "E" => "Egreso",
            "P" => "Pago",
            "N" => "Nómina",
            _ => Empty(value)
        };

    private static string Empty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// "C2" formats with the current culture's currency symbol and two decimals.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2");

    /// <summary>
    /// Values up to 26 characters are returned unchanged. Longer ones keep the first 15 and last 8
    /// characters around an ellipsis, so a 36-character UUID such as
    /// "12345678-1234-1234-1234-123456789012" becomes "12345678-1234-1…56789012", 24 characters in
    /// all.
    /// </summary>
    private static string Short(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Sin UUID";
        return value.Length <= 26
            ? value
            : value[..15] + "…" + value[^8..];
    }
}
