/*
 * Shows up to three independent feedback blocks: an error marked as an alert, a notice marked as a
 * status, and a loader while Busy is true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

/// <summary>Estados comunes: error, aviso y espera.</summary>
public class WorkflowFeedback : ComponentBase
{
    [Parameter] public string? Error { get; set; }
    [Parameter] public string? Notice { get; set; }
    [Parameter] public bool Busy { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only null hides a message, and both messages and the loader can appear together, in this
        // order.
        if (Error != null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "workflow-feedback error");
            builder.AddAttribute(2, "role", "alert");
            builder.AddContent(3, Error);
            builder.CloseElement();
        }
        if (Notice != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "workflow-feedback");
            builder.AddAttribute(6, "role", "status");
            builder.AddContent(7, Notice);
            builder.CloseElement();
        }
        if (Busy)
        {
            // Each block has fixed sequence numbers, so showing or hiding one does not disturb how
            // the others are diffed.
            builder.OpenComponent<IconLoader>(8);
            builder.AddComponentParameter(9, "Label", "Procesando, espera por favor…");
            builder.CloseComponent();
        }
    }
}
