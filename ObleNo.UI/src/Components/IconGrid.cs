/*
 * Renders a generic table of items with a text filter, column sorting, paging, a column-visibility
 * picker, optional row actions, row selection and an optional export. OnParametersSet decides
 * which column keys are hidden and, when a new Items reference arrives, calls Apply, which
 * filters, sorts and stores the rows in filtered. The table body, the footer pager and the export
 * all read that one list. A single hidden-key set is shared by the picker, the header, the cells
 * and the export. Event handlers only change fields, and the component re-renders after each
 * callback to show the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class IconGrid<TItem> : ComponentBase
{
    /// <summary>
    /// Items and Columns default to empty arrays, so the grid can render before any parameters
    /// arrive.
    /// </summary>
    [Parameter] public IReadOnlyList<TItem> Items { get; set; } = Array.Empty<TItem>();
    [Parameter] public IReadOnlyList<GridColumn<TItem>> Columns { get; set; } = Array.Empty<GridColumn<TItem>>();
    /// <summary>
    /// When set, these keys fix the starting visible columns, and later Items changes keep the
    /// user's picks. When null, visibility is recomputed from the items whenever a new Items
    /// reference arrives.
    /// </summary>
    [Parameter] public IReadOnlyCollection<string>? InitiallyVisibleColumns { get; set; }
    [Parameter] public string EmptyText { get; set; } = "Sin resultados para esta consulta.";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public RenderFragment<TItem>? RowActions { get; set; }
    [Parameter] public EventCallback<GridExport<TItem>> OnExport { get; set; }
    /// <summary>
    /// Matched against rows with the default equality comparer in IsSelected to set aria-selected.
    /// </summary>
    [Parameter] public TItem? SelectedItem { get; set; }
    [Parameter] public EventCallback<TItem> RowSelected { get; set; }

    /// <summary>
    /// Holds every item that passes the filter, in sort order. The pager, the counts and the export
    /// all read this list, and it stays empty until the first Apply.
    /// </summary>
    private List<TItem> filtered = [];
    /// <summary>
    /// These three hold the last-seen parameter instances and are compared with ReferenceEquals.
    /// Only a new instance counts as a change, so a list mutated in place is not detected.
    /// </summary>
    private IReadOnlyList<TItem>? previous;
    private IReadOnlyList<GridColumn<TItem>>? previousColumns;
    private IReadOnlyCollection<string>? previousInitialColumns;
    /// <summary>
    /// Sends every filtered row, not just the current page, with the visible column keys in Columns
    /// order.
    /// </summary>
    private Task Export() => OnExport.InvokeAsync(new GridExport<TItem>(filtered.ToArray(), Columns.Where(x => !hidden.Contains(x.Key)).Select(x => x.Key).ToArray()));
    /// <summary>
    /// A column is visible while its key is absent, so any key not in this set shows by default.
    /// </summary>
    private readonly HashSet<string> hidden = new();
    /// <summary>
    /// An empty sortKey means no sort is applied. columnSearch narrows only the picker list, never
    /// the rows.
    /// </summary>
    private string filter = "", sortKey = "", columnSearch = "";
    /// <summary>
    /// Returns false when there are no columns, so the select-all box stays unchecked on an empty
    /// schema.
    /// </summary>
    private bool AllColumnsVisible => Columns.Count > 0 && Columns.All(c => !hidden.Contains(c.Key));
    /// <summary>
    /// Matches a column's title or key, ignoring case under the current culture. An empty search
    /// matches every column because Contains("") is true.
    /// </summary>
    private IEnumerable<GridColumn<TItem>> MatchingColumns => Columns.Where(c => c.Title.Contains(columnSearch, StringComparison.CurrentCultureIgnoreCase) || c.Key.Contains(columnSearch, StringComparison.CurrentCultureIgnoreCase));

    private void SelectAllColumns(ChangeEventArgs e)
    {
        // A checked box arrives as the boolean true and clears the set, showing every column.
        // Unchecking adds every current key, hiding them all.
        if (e.Value is true) hidden.Clear();
        else foreach (var column in Columns) hidden.Add(column.Key);
    }
    private bool descending;
    private int page = 1, pageSize = 25;
    /// <summary>
    /// With 51 rows at 25 per page, Ceiling(2.04) gives 3 pages. With 0 rows, Max keeps the count
    /// at 1, so the footer reads page 1 of 1.
    /// </summary>
    private int PageCount => Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)pageSize));
    /// <summary>
    /// For page 2 at size 25, this skips 25 rows and takes the next 25, which are rows 26 to 50.
    /// </summary>
    private IEnumerable<TItem> PageRows => filtered.Skip((page - 1) * pageSize).Take(pageSize);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "icon-grid");
        builder.AddAttribute(2, "aria-busy", Busy ? "true" : "false");

        // Each helper renders inside its own region, so its sequence numbers can restart at 0
        // without colliding with the other helpers during diffing.
        builder.OpenRegion(3);
        RenderToolbar(builder);
        builder.CloseRegion();

        builder.AddMarkupContent(4, "\n");

        builder.OpenRegion(5);
        RenderTable(builder);
        builder.CloseRegion();

        builder.AddMarkupContent(6, "\n");

        builder.OpenRegion(7);
        RenderFooter(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid-toolbar");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "icon-field");
        builder.AddContent(4, "Filtrar resultados");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "value", filter);
        // Every keystroke reruns Apply, which also sends the user back to page 1.
        builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterChanged));
        builder.AddAttribute(8, "placeholder", "Buscar en los resultados");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n");

        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "icon-field");
        builder.AddContent(12, "Filas por página");
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "value", pageSize);
        builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));
        // The options carry no value attribute, so the option text is the value submitted.
        // PageSizeChanged accepts only 25, 50 and 100.
        foreach (var size in new[] { "25", "50", "100" })
        {
            builder.OpenElement(16, "option");
            builder.AddContent(17, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n");

        builder.OpenElement(19, "details");
        builder.AddAttribute(20, "class", "column-picker");
        builder.AddMarkupContent(21, "<summary>Columnas visibles</summary>");
        builder.OpenElement(22, "div");

        builder.OpenElement(23, "label");
        builder.AddAttribute(24, "class", "column-search");
        builder.AddContent(25, "Buscar columnas");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "search");
        builder.AddAttribute(28, "aria-label", "Buscar columnas");
        builder.AddAttribute(29, "value", columnSearch);
        // This only stores the search text. The picker list is narrowed at render time through
        // MatchingColumns.
        builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => columnSearch = e.Value?.ToString() ?? string.Empty));
        builder.AddAttribute(31, "placeholder", "Nombre de columna");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(32, "\n");

        builder.OpenElement(33, "label");
        builder.AddAttribute(34, "class", "column-select-all");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "checkbox");
        builder.AddAttribute(37, "aria-label", "Seleccionar todas las columnas");
        // Checked only while every column is visible. Clicking it routes through SelectAllColumns.
        builder.AddAttribute(38, "checked", AllColumnsVisible);
        builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectAllColumns));
        builder.CloseElement();
        builder.AddContent(40, "Seleccionar todas");
        builder.CloseElement();

        builder.AddMarkupContent(41, "\n");

        builder.OpenElement(42, "small");
        builder.AddContent(43, Columns.Count(c => !hidden.Contains(c.Key)));
        builder.AddContent(44, " de ");
        builder.AddContent(45, Columns.Count);
        builder.AddContent(46, " visibles · la selección general afecta todas las columnas");
        builder.CloseElement();

        builder.AddMarkupContent(47, "\n");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "column-options");
        foreach (var column in MatchingColumns)
        {
            builder.OpenElement(50, "label");
            // Keying each label by column key keeps each checkbox tied to its column as the search
            // adds or removes entries.
            builder.SetKey(column.Key);
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "type", "checkbox");
            builder.AddAttribute(53, "checked", !hidden.Contains(column.Key));
            // Flips the column regardless of the event's value, through ToggleColumn.
            builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleColumn(column.Key)));
            builder.CloseElement();
            builder.AddContent(55, column.Title);
            builder.CloseElement();
        }
        if (!MatchingColumns.Any())
        {
            builder.AddMarkupContent(56, "<p>No hay columnas con ese nombre.</p>");
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        if (OnExport.HasDelegate)
        {
            // Disabled while Busy, when there are no filtered rows, or when the hidden count
            // equals the column count.
            AddButton(builder, 57, Busy || filtered.Count == 0 || hidden.Count == Columns.Count, EventCallback.Factory.Create<MouseEventArgs>(this, Export), "Exportar Excel");
        }

        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid-scroll");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "role", "region");
        builder.AddAttribute(4, "aria-label", "Resultados de la consulta");

        builder.OpenElement(5, "table");
        builder.OpenElement(6, "thead");
        builder.OpenElement(7, "tr");
        // The Actions header appears only with RowActions, matching the extra cell added to each
        // row.
        if (RowActions is not null)
        {
            builder.AddMarkupContent(8, "<th>Acciones</th>");
        }
        foreach (var column in Columns.Where(x => !hidden.Contains(x.Key)))
        {
            builder.OpenElement(9, "th");
            builder.AddAttribute(10, "scope", "col");
            // Only the current sort column reports a direction; every other column reports none.
            builder.AddAttribute(11, "aria-sort", sortKey == column.Key ? (descending ? "descending" : "ascending") : "none");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sort(column.Key)));
            builder.AddContent(14, column.Title);
            builder.AddContent(15, " ");
            builder.AddContent(16, sortKey == column.Key ? descending ? "↓" : "↑" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "tbody");
        foreach (var row in PageRows)
        {
            builder.OpenElement(19, "tr");
            // Each row is keyed by the item itself, so the diff follows items across sorting and
            // paging.
            builder.SetKey(row);
            // Without a RowSelected handler, the null values drop the class and aria-selected
            // attributes, and tabindex -1 takes the row out of tab order.
            builder.AddAttribute(20, "class", RowSelected.HasDelegate ? "grid-selectable" : null);
            builder.AddAttribute(21, "aria-selected", RowSelected.HasDelegate ? (IsSelected(row) ? "true" : "false") : null);
            builder.AddAttribute(22, "tabindex", RowSelected.HasDelegate ? 0 : -1);
            // The click handler is always attached, but SelectRow does nothing when there is no
            // RowSelected delegate.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRow(row)));
            builder.AddAttribute(24, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => HandleRowKey(row, e)));
            if (RowActions is not null)
            {
                builder.OpenElement(25, "td");
                builder.AddContent(26, RowActions(row));
                builder.CloseElement();
            }
            foreach (var column in Columns.Where(x => !hidden.Contains(x.Key)))
            {
                builder.OpenElement(27, "td");
                // The CSS class comes from the column key and the raw value. The title repeats the
                // display text, so the full value shows as a browser tooltip.
                builder.AddAttribute(28, "class", GridValuePresentation.Css(column.Key, column.Value(row)));
                builder.AddAttribute(29, "title", column.Display(row));
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "grid-cell-value");
                builder.AddContent(32, column.Display(row));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Shown below the table whenever no rows remain, whether Items is empty or the filter
        // matches nothing.
        if (filtered.Count == 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "grid-empty");
            builder.AddContent(35, EmptyText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid-footer");

        builder.OpenElement(2, "span");
        builder.AddContent(3, filtered.Count);
        builder.AddContent(4, " registros · Página ");
        builder.AddContent(5, page);
        builder.AddContent(6, " de ");
        builder.AddContent(7, PageCount);
        builder.CloseElement();

        builder.OpenElement(8, "div");
        // First and Previous disable on page 1; Next and Last disable on the final page, so page
        // stays between 1 and PageCount.
        AddButton(builder, 9, page <= 1, EventCallback.Factory.Create<MouseEventArgs>(this, () => page = 1), "Primera");
        AddButton(builder, 10, page <= 1, EventCallback.Factory.Create<MouseEventArgs>(this, () => page--), "Anterior");
        AddButton(builder, 11, page >= PageCount, EventCallback.Factory.Create<MouseEventArgs>(this, () => page++), "Siguiente");
        AddButton(builder, 12, page >= PageCount, EventCallback.Factory.Create<MouseEventArgs>(this, () => page = PageCount), "Última");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wrapping each button in a region lets every caller pass a single sequence number while the
    /// inner numbers stay fixed.
    /// </summary>
    private static void AddButton(RenderTreeBuilder builder, int sequence, bool disabled, EventCallback<MouseEventArgs> onClick, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<IconButton>(0);
        builder.AddComponentParameter(1, "Disabled", disabled);
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override void OnParametersSet()
    {
        var schemaChanged = !ReferenceEquals(previousColumns, Columns);
        var visibilityChanged = !ReferenceEquals(previousInitialColumns, InitiallyVisibleColumns);
        var itemsChanged = !ReferenceEquals(previous, Items);
        // This reads as schemaChanged || visibilityChanged || (itemsChanged &&
        // InitiallyVisibleColumns is null). New items alone reset visibility only when no explicit
        // initial set was given.
        if (schemaChanged || visibilityChanged || itemsChanged && InitiallyVisibleColumns is null)
        {
            previousColumns = Columns;
            previousInitialColumns = InitiallyVisibleColumns;
            hidden.Clear();
            // Clearing the set exposes every new column, so the default subset
            // must be hidden immediately after that reset.
            var selected = (InitiallyVisibleColumns ?? FiscalGridColumns.VisibleWithNonZeroValues(Items, Columns)).ToHashSet(StringComparer.Ordinal);
            // Ordinal matching makes keys case-sensitive. Selected keys that name no column are
            // simply ignored.
            foreach (var column in Columns.Where(x => !selected.Contains(x.Key))) hidden.Add(column.Key);
        }
        // filtered is rebuilt only when the Items reference changes, and that rebuild resets the
        // page to 1.
        if (itemsChanged) { previous = Items; Apply(); }
    }
    private void FilterChanged(ChangeEventArgs e) { filter = e.Value?.ToString() ?? ""; Apply(); }
    /// <summary>
    /// The page returns to 1 on every change; only the three listed sizes update pageSize.
    /// </summary>
    private void PageSizeChanged(ChangeEventArgs e) { if (int.TryParse(e.Value?.ToString(), out var value) && value is 25 or 50 or 100) pageSize = value; page = 1; }
    /// <summary>
    /// Add returns false when the key is already hidden, so the key is removed instead, which flips
    /// the column.
    /// </summary>
    private void ToggleColumn(string key) { if (!hidden.Add(key)) hidden.Remove(key); }
    /// <summary>
    /// Clicking column A on a fresh grid sorts ascending, since "" != "A". Clicking A again flips
    /// to descending, and a third click flips back. Choosing another column always starts
    /// ascending.
    /// </summary>
    private void Sort(string key) { descending = sortKey == key && !descending; sortKey = key; Apply(); }

    private Task SelectRow(TItem row) => RowSelected.HasDelegate ? RowSelected.InvokeAsync(row) : Task.CompletedTask;

    private Task HandleRowKey(TItem row, KeyboardEventArgs e)
        => e.Key is "Enter" or " " ? SelectRow(row) : Task.CompletedTask;

    private bool IsSelected(TItem row) => EqualityComparer<TItem?>.Default.Equals(row, SelectedItem);
    private void Apply()
    {
        // A row is kept when any column's display text contains the filter, hidden columns
        // included. An empty filter keeps every item.
        IEnumerable<TItem> query = Items.Where(item => Columns.Any(column => column.Display(item).Contains(filter, StringComparison.CurrentCultureIgnoreCase)));
        var column = Columns.FirstOrDefault(c => c.Key == sortKey);
        // OrderBy is stable, so rows with equal sort values keep their Items order. An unknown
        // sortKey leaves rows unsorted.
        if (column is not null) query = descending ? query.OrderByDescending(column.Value) : query.OrderBy(column.Value);
        // Paging restarts at 1 so the current page never points past the new row count.
        filtered = query.ToList(); page = 1;
    }
}
