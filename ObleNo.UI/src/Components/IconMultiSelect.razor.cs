/*
 * Provides a dropdown multi-select that edits a private draft until the user applies it. Opening
 * the panel copies Selected into the draft and clears the search. The checkboxes, select-all and
 * search change only component state, and nothing is reported until Apply sends the draft through
 * Changed. Cancel, the Escape key and disabling the component close the panel and discard the
 * draft. An empty selection is shown as all options.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
public class IconMultiSelect : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "icon-multiselect");
        __builder.OpenElement(2, "button");
        __builder.AddAttribute(3, "type", "button");
        __builder.AddAttribute(4, "class", "icon-button");
        __builder.AddAttribute(5, "disabled", Disabled);
        __builder.AddAttribute(6, "aria-expanded", open ? "true" : "false");
        __builder.AddAttribute(7, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Open));
        __builder.AddContent(8, Label);
        __builder.AddMarkupContent(9, " · ");
        // The count comes from the Selected parameter, not the draft, so it changes only after the
        // parent takes the applied value and passes it back.
        __builder.AddContent(10, Selected.Count == 0 ? "Todos" : $"{Selected.Count} seleccionados");
        __builder.CloseElement();
        if (open)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "multiselect-panel");
            __builder.AddAttribute(13, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, KeyDown));
            // Stopping propagation keeps key presses, including Escape, from reaching handlers
            // outside the panel.
            __builder.AddEventStopPropagationAttribute(14, "onkeydown", true);
            __builder.OpenElement(15, "label");
            __builder.AddAttribute(16, "class", "icon-field");
            __builder.AddContent(17, "Buscar ");
            __builder.AddContent(18, Label);
            __builder.OpenElement(19, "input");
            __builder.AddAttribute(20, "type", "search");
            __builder.AddAttribute(21, "aria-label", "Buscar " + Label);
            __builder.AddAttribute(22, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(search));
            // Binding on oninput updates search on every keystroke, so the option list re-filters
            // while typing.
            __builder.AddAttribute(23, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => search = __value, search));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n            ");
            __builder.OpenElement(25, "label");
            __builder.OpenElement(26, "input");
            __builder.AddAttribute(27, "type", "checkbox");
            // Select-all shows checked only when there is at least one option and every option is
            // in the draft, so an empty Options list never shows it checked.
            __builder.AddAttribute(28, "checked", Options.Count > 0 && Options.All(draft.Contains));
            __builder.AddAttribute(29, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ToggleAll));
            __builder.CloseElement();
            __builder.AddContent(30, " Seleccionar todos");
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n            ");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "multiselect-options");
            // Matches by case-insensitive substring, and an empty search matches every option.
            foreach (var option in Options.Where(x => x.Contains(search, StringComparison.OrdinalIgnoreCase)))
            {
                __builder.OpenElement(34, "label");
                // Option strings double as keys, so each listed option must be distinct.
                __builder.SetKey(option);
                __builder.OpenElement(35, "input");
                __builder.AddAttribute(36, "type", "checkbox");
                __builder.AddAttribute(37, "checked", draft.Contains(option));
                __builder.AddAttribute(38, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => Toggle(option, e.Value is true)));
                __builder.CloseElement();
                __builder.AddContent(39, option);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n            ");
            __builder.AddMarkupContent(41, "<small>Sin selección se consultan todos, como en Desktop.</small>\n            ");
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "status-actions");
            __builder.OpenComponent<IconButton>(44);
            __builder.AddComponentParameter(45, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Apply));
            __builder.AddAttribute(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(47, "Aplicar");
            }));
            __builder.CloseComponent();
            __builder.OpenComponent<IconButton>(48);
            __builder.AddComponentParameter(49, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
            __builder.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(51, "Cancelar");
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
    [Parameter] public string Label { get; set; } = "Opciones";
    [Parameter] public IReadOnlyList<string> Options { get; set; } = Array.Empty<string>();
    [Parameter] public IReadOnlyList<string> Selected { get; set; } = Array.Empty<string>();
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> Changed { get; set; }
    /// <summary>
    /// The draft uses the default string comparer, so membership is case-sensitive, unlike the
    /// search filter.
    /// </summary>
    private HashSet<string> draft = new HashSet<string>();
    private string search = "";
    /// <summary>
    /// Disabling the component while the panel is open closes the panel.
    /// </summary>
    protected override void OnParametersSet() { if (Disabled) open = false; }
    private bool open;
    /// <summary>
    /// The button toggles the panel, and the draft is reset from Selected either way, so reopening
    /// drops edits that were never applied.
    /// </summary>
    private void Open() { open = !open; draft = Selected.ToHashSet(); search = ""; }
    private void Toggle(string option, bool selected) { if (selected) draft.Add(option); else draft.Remove(option); }
    /// <summary>
    /// Select-all ignores the search filter: checking it puts every option into the draft,
    /// including ones hidden by the current search, and unchecking it clears them all.
    /// </summary>
    private void ToggleAll(ChangeEventArgs e) => draft = e.Value is true ? Options.ToHashSet() : [];
    /// <summary>
    /// The panel closes before the callback is awaited. The result follows Options order and drops
    /// draft entries not in Options; for example, Options [A,B,C] with draft {C,A} sends [A,C]. An
    /// empty result is still sent.
    /// </summary>
    private async Task Apply() { open = false; await Changed.InvokeAsync(Options.Where(draft.Contains).ToArray()); }
    private void Cancel() => open = false;
    private void KeyDown(KeyboardEventArgs e) { if (e.Key == "Escape") Cancel(); }
}
