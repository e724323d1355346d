/*
 * Renders CFDI documents grouped into chains, each headed by a source document with its related
 * documents beneath it, plus an inspector panel for one selected entry. OnParametersSet turns the
 * Result parameter into chain groups with CfdiDocumentChainProjector.Build, optionally keeps only
 * risky chains, and picks the initial selection; BuildRenderTree then draws the totals, the group
 * list and the inspector from that cached state. Child CfdiDocumentChainNode components report
 * clicks through Select, which replaces the selection and causes a re-render. Inspector buttons do
 * not open anything themselves; they pass the selected document to the parent through OpenDocument
 * or ShowDetail.
 */
namespace ObleNo.UI.Components;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ObleNo.Application.Cfdi;

/// <summary>Documento origen con documentos dependientes anidados.</summary>
public class CfdiDocumentChainView : ComponentBase
{
    /// <summary>
    /// Used by reference: OnParametersSet rebuilds the chains only when a different instance
    /// arrives, so edits made to the same instance in place stay hidden until a new one is passed.
    /// </summary>
    [Parameter, EditorRequired] public CfdiExplorerResult Result { get; set; } = new();
    /// <summary>
    /// While true, every inspector button is rendered disabled; nothing else in the view depends on
    /// it.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// When true, only groups whose HasRisk is set are kept, so the totals, the counts and the
    /// initial selection all describe the filtered set.
    /// </summary>
    [Parameter] public bool OnlyRiskChains { get; set; }
    /// <summary>
    /// Raised with the selected entry's document; the "Detalle fiscal" button is rendered only when
    /// the parent has bound a handler.
    /// </summary>
    [Parameter] public EventCallback<CfdiExplorerDocument> ShowDetail { get; set; }
    /// <summary>
    /// Receives the selected document plus a flag: false from "Ver XML", true from "Ver PDF".
    /// </summary>
    [Parameter] public EventCallback<CfdiExplorerOpenRequest> OpenDocument { get; set; }

    /// <summary>
    /// Cached projection shown by the render; it is replaced only in OnParametersSet, and it starts
    /// empty rather than null so it can be counted safely.
    /// </summary>
    private IReadOnlyList<CfdiDocumentChainGroup> groups = Array.Empty<CfdiDocumentChainGroup>();
    /// <summary>
    /// Currently inspected entry; null means the inspector panel is not rendered. It is compared to
    /// nodes by Key rather than by reference.
    /// </summary>
    private CfdiDocumentChainEntry? selected;
    /// <summary>
    /// Last Result instance that was projected, kept with the flag below to skip rebuilding when
    /// neither has changed.
    /// </summary>
    private CfdiExplorerResult? previousResult;
    private bool previousOnlyRiskChains;

    /// <summary>
    /// Each element and attribute has a fixed sequence number so Blazor can diff renders; keys set
    /// on groups, nodes and the inspector let it match items by identity rather than by position.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "cfdi-chain-view");
        // Blazor writes a boolean attribute only when it is true, so styles can target the
        // attribute's presence to tell risk mode apart.
        __builder.AddAttribute(2, "data-risk-context", OnlyRiskChains);
        __builder.AddAttribute(3, "b-nuzuw5nnsz");
        __builder.OpenElement(4, "header");
        __builder.AddAttribute(5, "class", "cfdi-chain-view-heading");
        __builder.AddAttribute(6, "b-nuzuw5nnsz");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "b-nuzuw5nnsz");
        __builder.AddMarkupContent(9, "<span b-nuzuw5nnsz>CADENA DOCUMENTAL</span>");
        __builder.OpenElement(10, "h3");
        __builder.AddAttribute(11, "b-nuzuw5nnsz");
        // The heading text follows the filter mode rather than the content, so it still reads as
        // risk-oriented when no chains remain.
        __builder.AddContent(12, OnlyRiskChains ? "Origen y documentos asociados al riesgo" : "Factura, documentos relacionados y pagos");
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "<p b-nuzuw5nnsz>Selecciona un elemento para revisar su contexto fiscal y sus archivos.</p>");
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n        ");
        __builder.OpenElement(15, "small");
        __builder.AddAttribute(16, "b-nuzuw5nnsz");
        // "N0" formats with the current culture, so under en-US 1234 chains show as "1,234".
        __builder.AddContent(17, groups.Count.ToString("N0"));
        __builder.AddMarkupContent(18, " cadenas · ");
        // Unlike the chain count, this counts distinct UUIDs, so a document shared by two chains
        // is counted once.
        __builder.AddContent(19, DocumentCount.ToString("N0"));
        __builder.AddContent(20, " CFDI");
        __builder.CloseElement();
        __builder.CloseElement();
        // Either no documents were projected or the risk filter removed every group; both cases
        // show the same message and no inspector.
        if (groups.Count == 0)
        {
            __builder.AddMarkupContent(21, "<p class=\"grid-empty\" b-nuzuw5nnsz>No existen comprobantes fiscales para construir la cadena documental.</p>");
        }
        else
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "cfdi-chain-summary");
            __builder.AddAttribute(24, "b-nuzuw5nnsz");
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "b-nuzuw5nnsz");
            __builder.AddMarkupContent(27, "<span b-nuzuw5nnsz>Facturado</span>");
            __builder.OpenElement(28, "strong");
            __builder.AddAttribute(29, "b-nuzuw5nnsz");
            // These totals sum only the groups that are visible, so in risk mode they exclude the
            // chains that were filtered out.
            __builder.AddContent(30, groups.Sum((CfdiDocumentChainGroup x) => x.InvoiceTotal).ToString("C2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n            ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "b-nuzuw5nnsz");
            __builder.AddMarkupContent(34, "<span b-nuzuw5nnsz>Notas de crédito</span>");
            __builder.OpenElement(35, "strong");
            __builder.AddAttribute(36, "b-nuzuw5nnsz");
            __builder.AddContent(37, groups.Sum((CfdiDocumentChainGroup x) => x.CreditTotal).ToString("C2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n            ");
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "b-nuzuw5nnsz");
            __builder.AddMarkupContent(41, "<span b-nuzuw5nnsz>Pagos aplicados</span>");
            __builder.OpenElement(42, "strong");
            __builder.AddAttribute(43, "b-nuzuw5nnsz");
            __builder.AddContent(44, groups.Sum((CfdiDocumentChainGroup x) => x.PaymentTotal).ToString("C2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\n            ");
            __builder.OpenElement(46, "div");
            // The flag is set only when the absolute combined balance is above 1 currency unit:
            // 0.80 and exactly 1.00 leave it off, while -1.20 turns it on.
            __builder.AddAttribute(47, "data-balance", Math.Abs(groups.Sum((CfdiDocumentChainGroup x) => x.Balance)) > 1m);
            __builder.AddAttribute(48, "b-nuzuw5nnsz");
            __builder.AddMarkupContent(49, "<span b-nuzuw5nnsz>Saldo documental</span>");
            __builder.OpenElement(50, "strong");
            __builder.AddAttribute(51, "b-nuzuw5nnsz");
            __builder.AddContent(52, groups.Sum((CfdiDocumentChainGroup x) => x.Balance).ToString("C2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "class", "cfdi-chain-workspace");
            __builder.AddAttribute(55, "b-nuzuw5nnsz");
            __builder.OpenElement(56, "section");
            __builder.AddAttribute(57, "class", "cfdi-chain-list");
            __builder.AddAttribute(58, "aria-label", "Cadena documental del CFDI");
            __builder.AddAttribute(59, "b-nuzuw5nnsz");
            // One article per chain, in the order the projector returned them.
            foreach (CfdiDocumentChainGroup group in groups)
            {
                __builder.OpenElement(60, "article");
                __builder.AddAttribute(61, "class", "cfdi-chain-group");
                __builder.AddAttribute(62, "data-risk", group.HasRisk);
                __builder.AddAttribute(63, "b-nuzuw5nnsz");
                // The key makes RootUuid identify the chain across renders; Blazor throws when two
                // siblings share a key, so root UUIDs must be unique among the visible groups.
                __builder.SetKey(group.RootUuid);
                __builder.OpenElement(64, "header");
                __builder.AddAttribute(65, "b-nuzuw5nnsz");
                __builder.OpenElement(66, "div");
                __builder.AddAttribute(67, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(68, "<small b-nuzuw5nnsz>DOCUMENTO ORIGEN</small>");
                __builder.OpenElement(69, "h4");
                __builder.AddAttribute(70, "b-nuzuw5nnsz");
                __builder.AddContent(71, group.DisplayName);
                __builder.CloseElement();
                __builder.OpenElement(72, "span");
                __builder.AddAttribute(73, "b-nuzuw5nnsz");
                __builder.AddContent(74, Short(group.RootUuid));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(75, "\n                            ");
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "class", "cfdi-chain-group-states");
                __builder.AddAttribute(78, "b-nuzuw5nnsz");
                // The badge appears only for risky chains; the status text is shown in every case.
                if (group.HasRisk)
                {
                    __builder.OpenComponent<IconBadge>(79);
                    __builder.AddComponentParameter(80, "Tone", "danger");
                    __builder.AddAttribute(81, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                    {
                        __builder2.AddContent(82, "Riesgo fiscal");
                    });
                    __builder.CloseComponent();
                }
                __builder.OpenElement(83, "span");
                __builder.AddAttribute(84, "b-nuzuw5nnsz");
                __builder.AddContent(85, group.Status);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(86, "\n                        ");
                __builder.OpenElement(87, "div");
                __builder.AddAttribute(88, "class", "cfdi-chain-nodes");
                __builder.AddAttribute(89, "b-nuzuw5nnsz");
                // Each node is its own component and receives whether it is the selected one; keys
                // must be unique within a group for the same reason as the group keys.
                foreach (CfdiDocumentChainEntry node in group.Nodes)
                {
                    __builder.OpenComponent<CfdiDocumentChainNode>(90);
                    __builder.AddComponentParameter(91, "Node", node);
                    // Matching by Key keeps the highlight correct even when a rebuild produces new
                    // entry objects for the same document.
                    __builder.AddComponentParameter(92, "Selected", selected?.Key == node.Key);
                    // Creating the callback with this component as receiver makes Blazor re-render
                    // the view after Select runs, which moves the highlight and the inspector
                    // together.
                    __builder.AddComponentParameter(93, "SelectedChanged", EventCallback.Factory.Create<CfdiDocumentChainEntry>(this, Select));
                    __builder.SetKey(node.Key);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(94, "\n                        ");
                __builder.OpenElement(95, "footer");
                __builder.AddAttribute(96, "b-nuzuw5nnsz");
                __builder.OpenElement(97, "span");
                __builder.AddAttribute(98, "b-nuzuw5nnsz");
                // Counts entries in this chain, so a repeated document is counted again here,
                // unlike the header's distinct count.
                __builder.AddContent(99, group.Nodes.Count);
                __builder.AddContent(100, " documentos");
                __builder.CloseElement();
                __builder.OpenElement(101, "strong");
                __builder.AddAttribute(102, "b-nuzuw5nnsz");
                __builder.AddContent(103, "Saldo ");
                // Each chain's balance is formatted with the current culture's currency symbol and
                // two decimals.
                __builder.AddContent(104, group.Balance.ToString("C2"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // The click handlers below capture this local, so each button acts on the entry shown
            // in this render; it also keeps the null check valid for the whole block.
            CfdiDocumentChainEntry? selectedSnapshot = selected;
            if (selectedSnapshot is not null)
            {
                __builder.OpenElement(105, "aside");
                __builder.AddAttribute(106, "class", "cfdi-chain-inspector");
                // The entry's tone and risk are exposed as attributes so the panel's styling
                // follows the selected document.
                __builder.AddAttribute(107, "data-tone", selectedSnapshot.Tone);
                __builder.AddAttribute(108, "data-risk", selectedSnapshot.HasRisk);
                __builder.AddAttribute(109, "b-nuzuw5nnsz");
                // Keying the panel by the selected entry makes Blazor replace it, not patch it,
                // when a different document is chosen.
                __builder.SetKey(selectedSnapshot.Key);
                __builder.OpenElement(110, "header");
                __builder.AddAttribute(111, "b-nuzuw5nnsz");
                __builder.OpenElement(112, "div");
                __builder.AddAttribute(113, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(114, "<small b-nuzuw5nnsz>DOCUMENTO SELECCIONADO</small>");
                __builder.OpenElement(115, "h3");
                __builder.AddAttribute(116, "b-nuzuw5nnsz");
                __builder.AddContent(117, selectedSnapshot.Title);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(118, "span");
                __builder.AddAttribute(119, "b-nuzuw5nnsz");
                __builder.AddContent(120, selectedSnapshot.Document.Status);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(121, "\n                    ");
                __builder.OpenElement(122, "div");
                __builder.AddAttribute(123, "class", "cfdi-chain-inspector-amount");
                __builder.AddAttribute(124, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(125, "<span b-nuzuw5nnsz>Importe relacionado</span>");
                __builder.OpenElement(126, "strong");
                __builder.AddAttribute(127, "b-nuzuw5nnsz");
                // AppliedAmount is the amount tied to this entry within the chain, formatted as
                // currency with two decimals.
                __builder.AddContent(128, selectedSnapshot.AppliedAmount.ToString("C2"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(129, "\n                    ");
                __builder.OpenElement(130, "div");
                __builder.AddAttribute(131, "class", "cfdi-chain-inspector-details");
                __builder.AddAttribute(132, "b-nuzuw5nnsz");
                __builder.OpenElement(133, "dl");
                __builder.AddAttribute(134, "b-nuzuw5nnsz");
                __builder.OpenElement(135, "div");
                __builder.AddAttribute(136, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(137, "<dt b-nuzuw5nnsz>UUID</dt>");
                __builder.OpenElement(138, "dd");
                __builder.AddAttribute(139, "b-nuzuw5nnsz");
                __builder.AddContent(140, selectedSnapshot.Document.Uuid);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(141, "\n                            ");
                __builder.OpenElement(142, "div");
                __builder.AddAttribute(143, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(144, "<dt b-nuzuw5nnsz>Serie / folio</dt>");
                __builder.OpenElement(145, "dd");
                __builder.AddAttribute(146, "b-nuzuw5nnsz");
                __builder.AddContent(147, selectedSnapshot.Document.Series);
                __builder.AddContent(148, " ");
                __builder.AddContent(149, selectedSnapshot.Document.Folio);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(150, "\n                            ");
                __builder.OpenElement(151, "div");
                __builder.AddAttribute(152, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(153, "<dt b-nuzuw5nnsz>Relación</dt>");
                __builder.OpenElement(154, "dd");
                __builder.AddAttribute(155, "b-nuzuw5nnsz");
                __builder.AddContent(156, selectedSnapshot.Relation);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(157, "\n                            ");
                __builder.OpenElement(158, "div");
                __builder.AddAttribute(159, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(160, "<dt b-nuzuw5nnsz>Fecha</dt>");
                __builder.OpenElement(161, "dd");
                __builder.AddAttribute(162, "b-nuzuw5nnsz");
                __builder.AddContent(163, selectedSnapshot.Document.Date);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(164, "\n                            ");
                __builder.OpenElement(165, "div");
                __builder.AddAttribute(166, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(167, "<dt b-nuzuw5nnsz>Emisor</dt>");
                __builder.OpenElement(168, "dd");
                __builder.AddAttribute(169, "b-nuzuw5nnsz");
                __builder.AddContent(170, selectedSnapshot.Document.IssuerRfc);
                __builder.AddMarkupContent(171, " · ");
                __builder.AddContent(172, selectedSnapshot.Document.IssuerName);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(173, "\n                            ");
                __builder.OpenElement(174, "div");
                __builder.AddAttribute(175, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(176, "<dt b-nuzuw5nnsz>Receptor</dt>");
                __builder.OpenElement(177, "dd");
                __builder.AddAttribute(178, "b-nuzuw5nnsz");
                __builder.AddContent(179, selectedSnapshot.Document.ReceiverRfc);
                __builder.AddMarkupContent(180, " · ");
                __builder.AddContent(181, selectedSnapshot.Document.ReceiverName);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(182, "\n                            ");
                __builder.OpenElement(183, "div");
                __builder.AddAttribute(184, "b-nuzuw5nnsz");
                __builder.AddMarkupContent(185, "<dt b-nuzuw5nnsz>Método / forma</dt>");
                __builder.OpenElement(186, "dd");
                __builder.AddAttribute(187, "b-nuzuw5nnsz");
                // Comprobante may be null; a missing value or a blank one both show an em dash
                // through Empty.
                __builder.AddContent(188, Empty(selectedSnapshot.Document.Comprobante?.MetodoDePago));
                __builder.AddMarkupContent(189, " · ");
                __builder.AddContent(190, Empty(selectedSnapshot.Document.Comprobante?.FormaDePago));
                __builder.CloseElement();
                __builder.CloseElement();
                // The concepts row is left out entirely when the text is blank, rather than
                // showing an empty definition.
                if (!string.IsNullOrWhiteSpace(selectedSnapshot.Document.Concepts))
                {
                    __builder.OpenElement(191, "div");
                    __builder.AddAttribute(192, "class", "cfdi-chain-concepts");
                    __builder.AddAttribute(193, "b-nuzuw5nnsz");
                    __builder.AddMarkupContent(194, "<dt b-nuzuw5nnsz>Conceptos</dt>");
                    __builder.OpenElement(195, "dd");
                    __builder.AddAttribute(196, "b-nuzuw5nnsz");
                    __builder.AddContent(197, selectedSnapshot.Document.Concepts);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The warning block and the risk text appear only when the entry itself is risky,
                // independent of the chain's own flag.
                if (selectedSnapshot.HasRisk)
                {
                    __builder.OpenElement(198, "div");
                    __builder.AddAttribute(199, "class", "cfdi-chain-risk");
                    __builder.AddAttribute(200, "b-nuzuw5nnsz");
                    __builder.OpenComponent<IconGlyph>(201);
                    __builder.AddComponentParameter(202, "Name", "warning");
                    __builder.CloseComponent();
                    __builder.OpenElement(203, "div");
                    __builder.AddAttribute(204, "b-nuzuw5nnsz");
                    __builder.AddMarkupContent(205, "<small b-nuzuw5nnsz>RIESGO FISCAL</small>");
                    __builder.OpenElement(206, "strong");
                    __builder.AddAttribute(207, "b-nuzuw5nnsz");
                    __builder.AddContent(208, selectedSnapshot.Document.Risk);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(209, "\n                    ");
                __builder.OpenElement(210, "footer");
                __builder.AddAttribute(211, "b-nuzuw5nnsz");
                __builder.OpenComponent<IconButton>(212);
                // All the buttons share the Busy flag, so the parent can block repeated opens
                // while one is still running.
                __builder.AddComponentParameter(213, "Disabled", Busy);
                __builder.AddComponentParameter(214, "Icon", "folder");
                // The false flag asks the parent for the XML of the captured document.
                __builder.AddComponentParameter(215, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDocument.InvokeAsync(new(selectedSnapshot.Document, false))));
                __builder.AddAttribute(216, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                {
                    __builder2.AddContent(217, "Ver XML");
                });
                __builder.CloseComponent();
                __builder.AddMarkupContent(218, "\n                        ");
                __builder.OpenComponent<IconButton>(219);
                __builder.AddComponentParameter(220, "Disabled", Busy);
                __builder.AddComponentParameter(221, "Icon", "desktop");
                // The true flag asks the parent for the PDF of the same document.
                __builder.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDocument.InvokeAsync(new(selectedSnapshot.Document, true))));
                __builder.AddAttribute(223, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                {
                    __builder2.AddContent(224, "Ver PDF");
                });
                __builder.CloseComponent();
                // Without a bound handler the button is omitted rather than disabled.
                if (ShowDetail.HasDelegate)
                {
                    __builder.OpenComponent<IconButton>(225);
                    __builder.AddComponentParameter(226, "Disabled", Busy);
                    __builder.AddComponentParameter(227, "Variant", "primary");
                    __builder.AddComponentParameter(228, "Icon", "search");
                    __builder.AddComponentParameter(229, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetail.InvokeAsync(selectedSnapshot.Document)));
                    __builder.AddAttribute(230, "ChildContent", (RenderFragment)delegate (Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
                    {
                        __builder2.AddContent(231, "Detalle fiscal");
                    });
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Recomputed on every read by walking all nodes of the visible groups and comparing UUIDs
    /// case-insensitively; for example, chains of 3 and 2 nodes that share one UUID give 4.
    /// </summary>
    int DocumentCount => groups.SelectMany(x => x.Nodes).Select(x => x.Document.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// Runs before each render that follows new parameters; it does the heavy projection only when
    /// the inputs have changed.
    /// </summary>
    protected override void OnParametersSet()
    {
        // On the first call previousResult is null, so the projection always runs once; later
        // calls return early when both inputs are unchanged, which keeps the user's selection.
        if (ReferenceEquals(previousResult, Result) && previousOnlyRiskChains == OnlyRiskChains)
            return;

        previousResult = Result;
        previousOnlyRiskChains = OnlyRiskChains;
        // The rebuild replaces groups and selection together, so any selection made by the user is
        // dropped whenever the result or the filter changes.
        IReadOnlyList<CfdiDocumentChainGroup> allGroups = CfdiDocumentChainProjector.Build(Result);
        // The unfiltered list is used as returned; the filtered one is copied into an array so the
        // query runs only once.
        groups = OnlyRiskChains
            ? allGroups.Where(x => x.HasRisk).ToArray()
            : allGroups;
        // Selection takes the first of these that exists: the entry whose UUID matches
        // Result.Query ignoring case, found in the first group that holds it; otherwise the first
        // risky entry of the first group only; otherwise that group's first entry; otherwise null
        // when there are no groups.
        selected = groups.FirstOrDefault(x => x.Nodes.FirstOrDefault(n => n.Document.Uuid.Equals(Result.Query, StringComparison.OrdinalIgnoreCase)) is { } query)?.Nodes.FirstOrDefault(n => n.Document.Uuid.Equals(Result.Query, StringComparison.OrdinalIgnoreCase))
            ?? groups.FirstOrDefault()?.Nodes.FirstOrDefault(x => x.HasRisk)
            ?? groups.FirstOrDefault()?.Nodes.FirstOrDefault();
    }

    /// <summary>
    /// Called through SelectedChanged from a node; the re-render comes from the EventCallback, not
    /// from this method.
    /// </summary>
    private void Select(CfdiDocumentChainEntry node)
    {
        this.selected = node;
    }

    /// <summary>
    /// Null, empty or whitespace-only values become an em dash so inspector cells never render
    /// blank.
    /// </summary>
    private static string Empty(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
    /// <summary>
    /// Strings longer than 24 characters keep their first 14 and last 8 characters joined by an
    /// ellipsis, so a 36-character UUID shows as 23 characters; strings of 24 characters or fewer
    /// are returned unchanged.
    /// </summary>
    private static string Short(string value) => value.Length > 24 ? $"{value[..14]}…{value[^8..]}" : value;
}
