/*
 * Shows one certificate slot: a label, the chosen file name or a placeholder, and a button. The
 * button only raises OnSelect, leaving file picking and loading to the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class CertificateFileField : ComponentBase
{
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public bool Loaded { get; set; }
    [Parameter] public string? FileName { get; set; }
    [Parameter] public EventCallback OnSelect { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "certificate-field");
        __builder.OpenElement(2, "div");
        __builder.OpenElement(3, "strong");
        __builder.AddContent(4, Label);
        __builder.CloseElement();
        __builder.OpenElement(5, "small");
        // FileName wins over Loaded. For example, FileName null with Loaded true shows "Archivo
        // cargado", and with Loaded false shows "Ningún archivo seleccionado".
        __builder.AddContent(6, FileName ?? (Loaded ? "Archivo cargado" : "Ningún archivo seleccionado"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenComponent<IconButton>(7);
        // The mouse arguments are discarded, and the parameterless OnSelect callback is invoked.
        __builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => OnSelect.InvokeAsync()));
        __builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, Loaded ? "Cambiar" : "Seleccionar")));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
