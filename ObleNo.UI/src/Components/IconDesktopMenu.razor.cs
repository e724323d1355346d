/*
 * Renders a row of menu-group buttons beside a search box, and opens one panel at a time. The
 * panel lists either a chosen group's items or a search result built from all groups. The only
 * state is the opened group and the query text. Clicks, typing, Escape and item selection just
 * reassign those two fields, and the next render draws from them. The component subscribes to the
 * session's Changed event in OnInitialized, re-renders whenever it fires, and unsubscribes in
 * Dispose.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Workspace;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;

namespace ObleNo.UI.Components;

public class IconDesktopMenu : ComponentBase, IDisposable
{
    [Inject]
    DesktopSession Session { get; set; } = default!;
    /// <summary>
    /// Null means no panel is shown; otherwise it holds a group from Groups or the synthetic
    /// "search" group made by Search.
    /// </summary>
    private DesktopMenuGroup? opened;
    private string query = "";
    /// <summary>
    /// Evaluated again on every read, so each render and each search uses the session's current
    /// access flag.
    /// </summary>
    private IReadOnlyList<DesktopMenuGroup> Groups => DesktopMenus.ForAccess(Session.CanAccessSpecialTools);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "desktop-menu");
        // Keydown is caught on the whole container, so Escape closes the panel whether focus is in
        // the search box, on a trigger or inside the panel.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "desktop-menu-search");
        builder.AddAttribute(5, "title", "Buscar menú");
        builder.OpenComponent<IconGlyph>(6);
        builder.AddComponentParameter(7, "Name", "search");
        builder.CloseComponent();
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "aria-label", "Buscar menú");
        builder.AddAttribute(11, "value", query);
        builder.AddAttribute(12, "placeholder", "Buscar menú…");
        builder.AddAttribute(13, "autocomplete", "off");
        builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Search));
        builder.CloseElement();
        builder.CloseElement();

        foreach (var group in Groups)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "desktop-menu-trigger");
            // Compared by Id, so the trigger reads as expanded whenever the open group has the
            // same Id, even if it is a different object.
            builder.AddAttribute(18, "aria-expanded", opened?.Id == group.Id ? "true" : "false");
            builder.AddAttribute(19, "title", group.Title);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(group)));
            // Keyed by Id so the diff matches each trigger to its group when the list of groups
            // changes between renders.
            builder.SetKey(group.Id);
            builder.OpenComponent<IconGlyph>(21);
            builder.AddComponentParameter(22, "Name", group.Icon);
            builder.CloseComponent();
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "nav-text");
            builder.AddContent(25, group.Title);
            builder.CloseElement();
            builder.AddMarkupContent(26, "<span class=\"menu-chevron\" aria-hidden=\"true\">›</span>");
            builder.CloseElement();
        }

        if (opened is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "menu-dismiss");
            // An empty element whose click closes the panel; its placement comes from the
            // menu-dismiss CSS class.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();

            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "desktop-menu-panel");
            builder.AddAttribute(33, "aria-label", opened.Title);
            // Keyed on the opened group, so switching to another group builds a fresh panel
            // instead of patching the old one.
            builder.SetKey(opened);
            builder.OpenElement(34, "header");
            builder.OpenElement(35, "strong");
            builder.AddContent(36, opened.Title);
            builder.CloseElement();
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "aria-label", "Cerrar menú");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(41, "×");
            builder.CloseElement();
            builder.CloseElement();

            // A search with no hits produces a group with an empty item array, which lands in the
            // else branch and shows the not-found message.
            if (opened.Items.Count > 0)
            {
                builder.OpenComponent<IconMenuItems>(42);
                builder.AddComponentParameter(43, "Items", opened.Items);
                // Choosing an item calls Close, so the panel shuts and the query clears after
                // every selection.
                builder.AddComponentParameter(44, "Selected", EventCallback.Factory.Create(this, Close));
                builder.AddComponentParameter(45, "LicenseType", Session.LicenseType);
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(46, "<p class=\"menu-search-empty\">No se encontraron módulos.</p>");
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Session.Changed += SessionChanged;
    }

    private void SessionChanged()
    {
        // Changed may be raised outside the renderer's context, so the re-render goes through
        // InvokeAsync; the returned task is not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    private void Toggle(DesktopMenuGroup group)
    {
        // Toggling a group drops any search in progress, and clicking the open group's button
        // again closes it.
        query = "";
        opened = opened?.Id == group.Id ? null : group;
    }

    private void Close()
    {
        opened = null;
        query = "";
    }

    private void Search(ChangeEventArgs e)
    {
        // Input that is only whitespace trims to empty and is treated like a cleared box.
        query = e.Value?.ToString()?.Trim() ?? "";
        if (query.Length == 0)
        {
            opened = null;
            return;
        }
        // Each group becomes one top-level item holding its filtered items, and groups with null
        // or empty results are dropped. For query "fact", a group with items "Facturas" and
        // "Reportes" (child "Factura mensual") yields one item. Its children are "Facturas" whole
        // and "Reportes" narrowed to that one child.
        var items = Groups.Select(group => new DesktopMenuItem("search-" + group.Id, group.Title, null, Filter(group.Items, query))).Where(item => item.Children?.Count > 0).ToArray();
        opened = new DesktopMenuGroup("search", "Resultados del menú", "search", items);
    }

    private static IReadOnlyList<DesktopMenuItem> Filter(IReadOnlyList<DesktopMenuItem> items, string text)
        => items.Select(item => Match(item, text)).Where(item => item is not null).Cast<DesktopMenuItem>().ToArray();

    private static DesktopMenuItem? Match(DesktopMenuItem item, string text)
    {
        // A title hit keeps the item with all its children unfiltered; matching uses the current
        // culture and ignores case.
        if (item.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            return item;
        if (item.Children is not { Count: > 0 })
            return null;
        var children = Filter(item.Children, text);
        // A parent survives only as the path to a matching descendant; the with-copy leaves the
        // source item's Children untouched.
        return children.Count == 0 ? null : item with { Children = children };
    }

    private void HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            Close();
    }

    public void Dispose()
    {
        // Without this, the session would keep a reference to this component and call
        // StateHasChanged after it is gone.
        Session.Changed -= SessionChanged;
    }
}
