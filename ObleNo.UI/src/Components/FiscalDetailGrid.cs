/*
 * Shows a reflection-built grid of TItem rows under a feedback area that displays Error, Notice
 * and Busy. OnParametersSet rebuilds the column list and the initially visible columns only when
 * the Items or IncludedColumns reference changes, and BuildRenderTree passes the cached result to
 * IconGrid. When a Document mapping is supplied, each row gets actions that open that row's
 * document as PDF or XML through DocumentService. An export is handed to ExportRequested if a
 * parent handles it; otherwise GridReportService saves it and the outcome is shown in Notice.
 */
using ObleNo.Application.Cfdi;
using CalnoTia.VisorCFDI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace ObleNo.UI.Components;
/// <summary>Reusable tabular fiscal reading surface.</summary>
public class FiscalDetailGrid<TItem> : WorkflowComponent
{
    [Parameter] public IReadOnlyList<TItem> Items { get; set; } = [];
    [Parameter] public string Title { get; set; } = "Consulta";
    [Parameter] public Func<TItem, oVisorCfdiCancelados>? Document { get; set; }
    [Parameter] public bool OnlyPopulatedColumns { get; set; } = true;
    [Parameter] public bool ShowDocumentActions { get; set; } = true;
    [Parameter] public IReadOnlyList<string>? IncludedColumns { get; set; }
    /// <summary>
    /// Cached results of OnParametersSet; previous and previousColumns hold the references they
    /// were built from.
    /// </summary>
    private IReadOnlyList<GridColumn<TItem>> columns = [];
    private IReadOnlyList<string> initiallyVisibleColumns = [];
    private IReadOnlyList<TItem>? previous;
    private IReadOnlyList<string>? previousColumns;
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(0);
        builder.AddComponentParameter(1, "Error", Error);
        builder.AddComponentParameter(2, "Notice", Notice);
        builder.AddComponentParameter(3, "Busy", Busy);
        builder.CloseComponent();
        builder.OpenComponent<IconGrid<TItem>>(5);
        builder.AddComponentParameter(6, "Items", Items);
        builder.AddComponentParameter(7, "Columns", columns);
        builder.AddComponentParameter(8, "InitiallyVisibleColumns", (IReadOnlyCollection<string>)initiallyVisibleColumns);
        builder.AddComponentParameter(9, "Busy", Busy);
        builder.AddComponentParameter(10, "OnExport", EventCallback.Factory.Create<GridExport<TItem>>(this, Export));
        builder.AddComponentParameter(11, "RowActions", Actions);
        builder.AddComponentParameter(12, "SelectedItem", SelectedItem);
        builder.AddComponentParameter(13, "RowSelected", EventCallback.Factory.Create<TItem>(this, RowSelected));
        builder.CloseComponent();
    }
    protected override void OnParametersSet()
    {
        // References are compared, not contents, so a new list with the same rows triggers a
        // rebuild, while rows added to the same list instance do not.
        if (ReferenceEquals(previous, Items) && ReferenceEquals(previousColumns, IncludedColumns)) return;
        previous = Items;
        previousColumns = IncludedColumns;
        // A property named exactly "Id" is never a column, even if IncludedColumns lists it. A
        // null IncludedColumns admits every public property. Columns follow GetProperties order
        // rather than IncludedColumns order, and name matching is case-sensitive.
        var properties = typeof(TItem).GetProperties()
            .Where(p => p.Name != "Id" &&
                        (IncludedColumns == null || IncludedColumns.Contains(p.Name)))
            .ToArray();
        // The property name serves as both key and header, and a value that is not IComparable
        // reaches the grid as null.
        columns = properties.Select(p => new GridColumn<TItem>(
            p.Name,
            p.Name,
            row => p.GetValue(row) as IComparable)).ToArray();
        // Non-numeric columns always start visible. A numeric column starts visible only if at
        // least one row holds a non-zero value, so a decimal column with values 0, null, 0 starts
        // hidden, and with no rows every numeric column starts hidden.
        initiallyVisibleColumns = OnlyPopulatedColumns
            ? properties.Where(p => !IsNumeric(p.PropertyType) || Items.Any(row => NonZero(p.GetValue(row)))).Select(p => p.Name).ToArray()
            : properties.Select(p => p.Name).ToArray();
    }
    private static bool IsNumeric(Type type)
    {
        // Nullable types are unwrapped, so int? counts as numeric. Enums report their underlying
        // type code and count as numeric too.
        switch (Type.GetTypeCode(Nullable.GetUnderlyingType(type) ?? type))
        {
            case TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Single or TypeCode.Double or TypeCode.Decimal: return true;
            default: return false;
        }
    }
    /// <summary>
    /// Null counts as zero, and the conversion uses the invariant culture.
    /// </summary>
    private static bool NonZero(object? value) => value is not null && Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture) != 0m;
    [Parameter] public EventCallback<GridExport<TItem>> ExportRequested { get; set; }
    [Parameter] public TItem SelectedItem { get; set; } = default!;
    [Parameter] public EventCallback<TItem> RowSelected { get; set; }
    [Inject] private GridReportService Reports { get; set; } = default!;
    [Inject] private DocumentService Documents { get; set; } = default!;
    /// <summary>
    /// Null when there is no Document mapping or ShowDocumentActions is false, so the grid shows no
    /// row actions.
    /// </summary>
    private RenderFragment<TItem>? Actions => Document != null && ShowDocumentActions
        ? row => builder =>
        {
            builder.OpenComponent<IconDocumentActions>(14);
            builder.AddComponentParameter(15, "Busy", Busy);
            builder.AddComponentParameter(16, "Selected", EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(pdf => Open(row, pdf))));
            builder.CloseComponent();
        }
        : null;
    /// <summary>
    /// Document! holds because Actions, the only caller, exists only when Document is non-null.
    /// </summary>
    private Task Open(TItem row, bool pdf) => RunAsync(() => Documents.OpenAsync(Document!(row), pdf ? ".pdf" : ".xml", Lifetime.Token));
    private Task Export(GridExport<TItem> data) => RunAsync(async () =>
    {
        // If a parent handles ExportRequested, nothing is saved here. A null path from ExportAsync
        // means the user cancelled.
        if (ExportRequested.HasDelegate) await ExportRequested.InvokeAsync(data);
        else { var saved = await Reports.ExportAsync(data.Rows, data.Columns, Title, Lifetime.Token); Notice = saved is null ? "Exportación cancelada." : $"Reporte guardado en {saved}"; }
    });
}
