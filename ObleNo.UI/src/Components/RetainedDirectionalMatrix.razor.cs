/*
 * Code-behind for a Blazor component taking display texts and two amounts, reporting the chosen
 * direction through the Selected callback.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
namespace ObleNo.UI.Components;

public partial class RetainedDirectionalMatrix
{
    [Parameter][EditorRequired] public string Title { get; set; } = "";
    [Parameter][EditorRequired] public string Theme { get; set; } = "";
    [Parameter] public decimal Issued { get; set; }
    [Parameter] public decimal Received { get; set; }
    [Parameter] public string Caption { get; set; } = "Retenciones";
    [Parameter][EditorRequired] public string Concept { get; set; } = "";
    [Parameter] public EventCallback<string> Selected { get; set; }
    /// <summary>
    /// Each handler passes a fixed direction label, so the parent learns which side was chosen.
    /// </summary>
    private Task OpenIssued()=>Selected.InvokeAsync("Emitidos");
    private Task OpenReceived()=>Selected.InvokeAsync("Recibidos");
}
