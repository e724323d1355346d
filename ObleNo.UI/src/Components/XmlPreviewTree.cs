/*
 * Renders an XML preview node as a toggle heading with the element name and attributes. When the
 * node is open, it also renders the node's text and one nested instance of this component per
 * child, with Depth increased by one. Each instance keeps its own expanded flag. A non-empty
 * Search hides nodes that ArtifactWorkspace.Matches rejects and forces every remaining node open.
 */
using ObleNo.Application.Files;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

/// <summary>Árbol XML renderizado en Blazor, con filtrado y sin innerHTML.</summary>
public class XmlPreviewTree : ComponentBase
{
    [Parameter, EditorRequired] public XmlPreviewNode Node { get; set; } = null!;
    [Parameter] public string Search { get; set; } = "";
    [Parameter] public int Depth { get; set; }
    XmlPreviewNode? previous;
    bool expanded;
    protected override void OnParametersSet()
    {
        // Expansion resets only when a different node object arrives, defaulting to open for depth
        // 0 and 1. Re-renders with the same node object keep the user's toggle.
        if (!ReferenceEquals(previous, Node))
        { previous = Node; expanded = Depth < 2; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Search.Length > 0 && !ArtifactWorkspace.Matches(Node, Search)) return;

        // While searching, open stays true, so a click only flips expanded, and that change shows
        // once Search is empty again.
        var open = expanded || Search.Length > 0;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "xml-node");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "xml-node-heading");
        builder.AddAttribute(5, "aria-expanded", open ? "true" : "false");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { expanded = !expanded; }));
        builder.OpenElement(7, "strong");
        builder.AddContent(8, open ? "▾" : "▸");
        // Names, attributes and text are added as text content, so any markup in them is shown
        // literally rather than parsed.
        builder.AddContent(9, " <");
        builder.AddContent(10, Node.Name);
        builder.AddContent(11, ">");
        builder.CloseElement();
        builder.OpenElement(12, "span");
        builder.AddContent(13, Node.Attributes);
        builder.CloseElement();
        builder.CloseElement();

        if (open)
        {
            if (Node.Text.Length > 0)
            {
                builder.OpenElement(14, "pre");
                builder.AddContent(15, Node.Text);
                builder.CloseElement();
            }
            foreach (var child in Node.Children)
            {
                builder.OpenComponent<XmlPreviewTree>(16);
                builder.AddComponentParameter(17, "Node", child);
                builder.AddComponentParameter(18, "Search", Search);
                builder.AddComponentParameter(19, "Depth", Depth + 1);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }
}
