/*
 * Declares the parameters of a labelled folder-selection field. Selected carries no argument, so
 * after it fires the parent has to supply the new path through Value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class FolderSelectionField : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;
    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public string Placeholder { get; set; } = "Selecciona una carpeta";
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback Selected { get; set; }
}
