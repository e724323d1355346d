/*
 * Turns year and month select changes into a copied NonconformingFilter raised through Changed,
 * without assigning Filter itself. The parent must pass the updated filter back.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class NonconformingFilters : ComponentBase
{
    [Parameter]
    public NonconformingOptions Options { get; set; } = new([]);

    [Parameter]
    public NonconformingFilter Filter { get; set; } = new(string.Empty, 0, 0, "Todos");

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<NonconformingFilter> Changed { get; set; }

    [Parameter]
    public EventCallback Consult { get; set; }

    /// <summary>
    /// A value that does not parse, such as null or an empty option, raises nothing. The `with`
    /// copy keeps every other filter field unchanged.
    /// </summary>
    private Task YearChanged(ChangeEventArgs e) =>
        int.TryParse(e.Value?.ToString(), out var value)
            ? Changed.InvokeAsync(Filter with { Year = value })
            : Task.CompletedTask;

    private Task MonthChanged(ChangeEventArgs e) =>
        int.TryParse(e.Value?.ToString(), out var value)
            ? Changed.InvokeAsync(Filter with { Month = value })
            : Task.CompletedTask;
}
