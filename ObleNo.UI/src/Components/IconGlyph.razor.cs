/*
 * Draws a 20-pixel outline icon as an inline SVG, choosing the inner markup by matching Name
 * against a fixed set of names. The outer svg element and its attributes are the same for every
 * icon; only the markup inside changes. Other components pass names such as "search" or a menu
 * group's icon through the Name parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class IconGlyph : ComponentBase
{
    [Parameter]
    public string Name { get; set; } = "chart";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "icon-glyph");
        builder.AddAttribute(2, "width", "20");
        builder.AddAttribute(3, "height", "20");
        // The drawing space is 24 units while width and height are 20, so every shape is scaled by
        // 20/24, about 0.83. A stroke-width of 1.6 therefore shows about 1.33 pixels wide.
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        // The stroke uses currentColor, which takes the surrounding CSS text color, so an icon
        // matches the text of the button or label it sits in.
        builder.AddAttribute(7, "stroke-width", "1.6");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // Hidden from screen readers; the surrounding buttons and labels carry the accessible
        // names, such as the search label's title and the input's aria-label.
        builder.AddAttribute(10, "aria-hidden", "true");

        // The match is exact and case-sensitive, so "Search" would not pick the search case.
        switch (Name)
        {
            case "dashboard":
                // Each branch inserts its markup as raw content, not escaped text, and has its own
                // sequence number, so the diff treats a change of icon as a different frame.
                builder.AddMarkupContent(11, "<path d=\"M3 3h7v7H3zm11 0h7v7h-7zM3 14h7v7H3zm11 0h7v7h-7z\"></path>");
                break;
            case "users":
                builder.AddMarkupContent(12, "<path d=\"M16 21v-2a4 4 0 0 0-4-4H6a4 4 0 0 0-4 4v2m20 0v-2a4 4 0 0 0-3-3.9M15 3.2a4 4 0 0 1 0 7.6\"></path><circle cx=\"9\" cy=\"7\" r=\"4\"></circle>");
                break;
            case "cloud":
                builder.AddMarkupContent(13, "<path d=\"M7 18H6a4 4 0 0 1-.8-7.9A7 7 0 0 1 18.5 8a5 5 0 0 1 .5 10h-2m-5-6v9m-3-3 3 3 3-3\"></path>");
                break;
            case "download":
                builder.AddMarkupContent(14, "<path d=\"M12 3v12m-5-5 5 5 5-5M4 20h16\"></path>");
                break;
            case "folder":
                builder.AddMarkupContent(15, "<path d=\"M3 7V4h6l3 3h9v13H3z\"></path>");
                break;
            case "search":
                builder.AddMarkupContent(16, "<circle cx=\"10.5\" cy=\"10.5\" r=\"7\"></circle><path d=\"m16 16 5 5\"></path>");
                break;
            case "layers":
                builder.AddMarkupContent(17, "<path d=\"m12 3 10 5-10 5L2 8zm-10 9 10 5 10-5M2 16l10 5 10-5\"></path>");
                break;
            case "arrow":
                builder.AddMarkupContent(18, "<path d=\"M5 12h14m-5-5 5 5-5 5\"></path>");
                break;
            case "moon":
                builder.AddMarkupContent(19, "<path d=\"M20 15A9 9 0 0 1 9 4 9 9 0 1 0 20 15Z\"></path>");
                break;
            case "sun":
                builder.AddMarkupContent(20, "<circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 2v2m0 16v2M2 12h2m16 0h2M5 5l1 1m12 12 1 1M5 19l1-1M18 6l1-1\"></path>");
                break;
            case "menu":
                builder.AddMarkupContent(21, "<path d=\"M4 6h16M4 12h16M4 18h16\"></path>");
                break;
            case "close":
                builder.AddMarkupContent(22, "<path d=\"m6 6 12 12M6 18 18 6\"></path>");
                break;
            case "desktop":
                builder.AddMarkupContent(23, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"13\" rx=\"2\"></rect><path d=\"M8 21h8m-4-4v4\"></path>");
                break;
            case "lock":
                builder.AddMarkupContent(24, "<rect x=\"5\" y=\"10\" width=\"14\" height=\"11\" rx=\"2\"></rect><path d=\"M8 10V7a4 4 0 0 1 8 0v3m-4 5v2\"></path>");
                break;
            case "bell":
                builder.AddMarkupContent(25, "<path d=\"M18 8a6 6 0 0 0-12 0c0 7-3 7-3 9h18c0-2-3-2-3-9M10 21h4\"></path>");
                break;
            case "info":
                builder.AddMarkupContent(26, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M12 11v6m0-10h.01\"></path>");
                break;
            case "warning":
                builder.AddMarkupContent(27, "<path d=\"M12 3 2.5 20h19z\"></path><path d=\"M12 9v4m0 3h.01\"></path>");
                break;
            case "check":
                builder.AddMarkupContent(28, "<path d=\"m5 12 4 4L19 6\"></path>");
                break;
            case "shield":
                builder.AddMarkupContent(29, "<path d=\"M12 3 4 6v5c0 5 3.4 8.4 8 10 4.6-1.6 8-5 8-10V6z\"></path><path d=\"m8.5 12 2.2 2.2 4.8-5\"></path>");
                break;
            case "eye":
                builder.AddMarkupContent(30, "<path d=\"M2.5 12s3.5-6 9.5-6 9.5 6 9.5 6-3.5 6-9.5 6-9.5-6-9.5-6Z\"></path><circle cx=\"12\" cy=\"12\" r=\"2.7\"></circle>");
                break;
            case "eye-off":
                builder.AddMarkupContent(31, "<path d=\"m3 3 18 18M10.6 6.2A9.8 9.8 0 0 1 12 6c6 0 9.5 6 9.5 6a16 16 0 0 1-2.1 2.8M6.6 6.6C4 8.3 2.5 12 2.5 12s3.5 6 9.5 6a9.7 9.7 0 0 0 4.1-.9M9.9 9.9a3 3 0 0 0 4.2 4.2\"></path>");
                break;
            case "support":
                builder.AddMarkupContent(32, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M9.6 9a2.5 2.5 0 1 1 3.7 2.2c-.9.5-1.3 1-1.3 2M12 17h.01\"></path>");
                break;
            case "book":
                builder.AddMarkupContent(33, "<path d=\"M4 4.5A2.5 2.5 0 0 1 6.5 2H11v17H6.5A2.5 2.5 0 0 0 4 21.5zm16 0A2.5 2.5 0 0 0 17.5 2H13v17h4.5a2.5 2.5 0 0 1 2.5 2.5z\"></path>");
                break;
            case "image":
                builder.AddMarkupContent(34, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"></rect><circle cx=\"8.5\" cy=\"9\" r=\"1.5\"></circle><path d=\"m21 15-5-5L5 20\"></path>");
                break;
            // Fallback shape for every name not listed in the cases above.
            default:
                builder.AddMarkupContent(35, "<path d=\"M4 3v17h17M8 16v-4m5 4V7m5 9v-6\"></path>");
                break;
        }

        // Closes the svg opened at the top; each branch adds exactly one markup frame inside it
        // before breaking.
        builder.CloseElement();
    }
}
