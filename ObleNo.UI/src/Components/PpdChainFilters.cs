/*
 * Renders the PPD chain filter bar: a search box, a result-status select, and a "visible of total"
 * count. The component keeps no filter state of its own. Each input or change event copies Filter
 * with a with-expression, replaces one field, and passes the new record to Changed. The displayed
 * values change only when the parent sends back a new Filter. Busy disables both controls.
 */
using System.Threading.Tasks;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class PpdChainFilters : ComponentBase
{
    private static readonly string[] StatusOptions = { "Todos", "Conciliados", "Incidencias" };

    [Parameter] public PpdChainFilter Filter { get; set; } = new("", "Todos");
    [Parameter] public bool Busy { get; set; }
    [Parameter] public int VisibleCount { get; set; }
    [Parameter] public int TotalCount { get; set; }
    [Parameter] public EventCallback<PpdChainFilter> Changed { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ppd-chain-filterbar");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "icon-field");
        builder.AddContent(4, "Buscar en la cadena ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "value", Filter.Search);
        builder.AddAttribute(7, "placeholder", "UUID, RFC, serie o folio…");
        builder.AddAttribute(8, "disabled", Busy);
        // oninput fires on every keystroke, so Changed receives each partial edit with no
        // debounce.
        builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "label");
        builder.AddAttribute(11, "class", "icon-field");
        builder.AddContent(12, "Resultado ");
        builder.OpenElement(13, "select");
        // The options have no value attribute, so each option's text is its value. Filter.Status
        // selects an option only when it matches one of the StatusOptions strings exactly.
        builder.AddAttribute(14, "value", Filter.Status);
        builder.AddAttribute(15, "disabled", Busy);
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StatusChanged));
        foreach (var option in StatusOptions)
        {
            // Repeating the same sequence numbers on each loop pass is allowed; the diff matches
            // the options by position.
            builder.OpenElement(17, "option");
            builder.AddContent(18, option);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "ppd-chain-filter-count");
        builder.AddContent(21, VisibleCount);
        builder.AddContent(22, " de ");
        builder.AddContent(23, TotalCount);
        builder.AddContent(24, " cadenas");
        builder.CloseElement();

        builder.CloseElement();
    }

    private Task SearchChanged(ChangeEventArgs args) => Changed.InvokeAsync(Filter with { Search = args.Value?.ToString() ?? string.Empty });
    private Task StatusChanged(ChangeEventArgs args) => Changed.InvokeAsync(Filter with { Status = args.Value?.ToString() ?? "Todos" });
}
