/*
 * Lists the session's taxpayer catalog. From here the user can filter it, reload it, start a new
 * entry, edit one, or choose one as the working context. The list and counts come from
 * DesktopSession, while reload and new-entry editing go through TaxpayerService. All three button
 * actions pass through RunAsync from WorkflowComponent, whose Busy, Error and Notice values go to
 * WorkflowFeedback; Busy also goes to the refresh button. Filtering happens at render time: the
 * field updates filter on every input event, and the foreach re-tests each taxpayer against it.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Pages;

/// <summary>
/// The Home page's "Seleccionar" link points at this route.
/// </summary>
[global::Microsoft.AspNetCore.Components.RouteAttribute("/contribuyentes")]
public class Taxpayers : Components.WorkflowComponent
{
    /// <summary>
    /// The service is used only for RefreshAsync and BeginEdit; the list shown always comes from
    /// Session.Taxpayers.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ObleNo.Application.Taxpayers.TaxpayerService Catalog { get; set; } = default!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private NavigationManager Navigation { get; set; } = default!;
    [global::Microsoft.AspNetCore.Components.InjectAttribute] private ObleNo.Application.Access.DesktopSession Session { get; set; } = default!;
    /// <summary>
    /// Starts empty, and an empty filter matches every taxpayer because Contains with an empty
    /// string returns true.
    /// </summary>
    private string filter = "";

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::ObleNo.UI.Components.IconPage>(0);
        __builder.AddComponentParameter(1, "Title", "Contribuyentes");
        __builder.AddComponentParameter(2, "Description", "Administra tu catálogo fiscal y selecciona el contexto de tus consultas.");
        __builder.AddAttribute(3, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Everything below becomes SessionGate's ChildContent, so SessionGate decides whether
            // and when it is rendered.
            __builder2.OpenComponent<global::ObleNo.UI.Components.SessionGate>(4);
            __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenElement(6, "div");
                __builder3.AddAttribute(7, "class", "catalog-toolbar");
                __builder3.OpenElement(8, "span");
                // Shows the catalog size and the limit as they are, with no clamping. For example,
                // 3 taxpayers and a limit of 5 read "3 de 5 RFCs contratados".
                __builder3.AddContent(9, Session.Taxpayers.Count);
                __builder3.AddContent(10, " de ");
                __builder3.AddContent(11, Session.RfcLimit);
                __builder3.AddContent(12, " RFCs contratados");
                __builder3.CloseElement();
                __builder3.OpenComponent<global::ObleNo.UI.Components.IconButton>(13);
                // Busy from the base class is passed as Disabled, so this button can be held off
                // while a workflow action is running. The "Nuevo contribuyente" button gets no
                // such parameter.
                __builder3.AddComponentParameter(14, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Busy));
                // Creating the callback with this as receiver makes the component re-render after
                // the returned task finishes, so the counts and list reflect the refresh.
                __builder3.AddComponentParameter(15, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(Refresh))));
                __builder3.AddAttribute(16, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(17, "Actualizar");
                }
                ));
                __builder3.CloseComponent();
                __builder3.OpenComponent<global::ObleNo.UI.Components.IconButton>(18);
                __builder3.AddComponentParameter(19, "Variant", "primary");
                __builder3.AddComponentParameter(20, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(New))));
                __builder3.AddAttribute(21, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(22, "Nuevo contribuyente");
                }
                ));
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(23, "\n    ");
                // Receives the base class's current Error, Notice and Busy on each render.
                __builder3.OpenComponent<global::ObleNo.UI.Components.WorkflowFeedback>(24);
                __builder3.AddComponentParameter(25, "Error", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String?>(Error));
                __builder3.AddComponentParameter(26, "Notice", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String?>(Notice));
                __builder3.AddComponentParameter(27, "Busy", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(Busy));
                __builder3.CloseComponent();
                // With an empty catalog, the filter field and grid are not rendered at all; filter
                // keeps its last value for when taxpayers reappear.
                if (Session.Taxpayers.Count == 0)
                {
                    __builder3.OpenComponent<global::ObleNo.UI.Components.IconCard>(28);
                    __builder3.AddAttribute(29, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddMarkupContent(30, "<h2>No hay contribuyentes en tu catálogo</h2>");
                        __builder4.AddMarkupContent(31, "<p>Agrega tu primer contribuyente para comenzar.</p>");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                else
                {
                    __builder3.OpenElement(32, "label");
                    __builder3.AddAttribute(33, "class", "icon-field");
                    __builder3.AddMarkupContent(34, "Filtrar por RFC o razón social");
                    __builder3.OpenElement(35, "input");
                    __builder3.AddAttribute(36, "placeholder", "Escribe para encontrar un contribuyente");
                    __builder3.AddAttribute(37, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(filter));
                    // Binds on oninput rather than onchange, so filter changes with each keystroke
                    // and the grid re-filters as the user types.
                    __builder3.AddAttribute(38, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => filter = __value, filter, culture: null));
                    __builder3.SetUpdatesAttributeName("value");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(39, "\n        ");
                    __builder3.OpenElement(40, "div");
                    __builder3.AddAttribute(41, "class", "module-grid taxpayer-list");
                    // Name and RFC are joined with a space and searched case-insensitively. For
                    // example, with Name "Comercial Norte", the filters "NORTE" and "norte " both
                    // match, and text can match across the joining space.
                    foreach (var taxpayer in Session.Taxpayers.Where(x => (x.Name + " " + x.Rfc).Contains(filter, StringComparison.OrdinalIgnoreCase)))
                    {
                        __builder3.OpenComponent<global::ObleNo.UI.Components.IconCard>(42);
                        __builder3.AddAttribute(43, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                        {
                            __builder4.OpenComponent<global::ObleNo.UI.Components.IconBadge>(44);
                            __builder4.AddAttribute(45, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddContent(46, taxpayer.Rfc);
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.OpenElement(47, "h2");
                            __builder4.AddContent(48, taxpayer.Name);
                            __builder4.CloseElement();
                            __builder4.OpenElement(49, "div");
                            __builder4.AddAttribute(50, "class", "editor-actions");
                            __builder4.OpenComponent<global::ObleNo.UI.Components.IconButton>(51);
                            __builder4.AddComponentParameter(52, "Variant", "primary");
                            // Each foreach iteration has its own taxpayer variable, so each card's
                            // lambda calls Select with that card's Id.
                            __builder4.AddComponentParameter(53, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<global::System.Threading.Tasks.Task>(() => Select(taxpayer.Id)))));
                            __builder4.AddAttribute(54, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddContent(55, "Seleccionar");
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.OpenElement(56, "a");
                            __builder4.AddAttribute(57, "class", "icon-button");
                            // Relative edit route built from the taxpayer's Id.
                            __builder4.AddAttribute(58, "href", $"contribuyentes/editar/{taxpayer.Id}");
                            __builder4.AddContent(59, "Editar");
                            __builder4.CloseElement();
                            __builder4.CloseElement();
                        }
                        ));
                        // Keying each card by Id lets the renderer keep cards matched to their
                        // taxpayer when filtering removes or reorders entries, instead of reusing
                        // cards by position.
                        __builder3.SetKey(taxpayer.Id);
                        __builder3.CloseComponent();
                    }
                    __builder3.CloseElement();
                }
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    /// <summary>
    /// The base class's Lifetime token is passed so the catalog reload can be cancelled through
    /// that token.
    /// </summary>
    private Task Refresh() => RunAsync(() => Catalog.RefreshAsync(Lifetime.Token));
    
    private Task New() => RunAsync(() =>
    {
        // The scope returned by BeginEdit(0) is disposed as the block exits, right after
        // NavigateTo returns and before RunAsync receives the completed task.
        using (Catalog.BeginEdit(0))
        {
            Navigation.NavigateTo("contribuyentes/nuevo");
            return Task.CompletedTask;
        }
    });
    
    private Task Select(int id) => RunAsync(() =>
    {
        Session.SelectTaxpayer(id);
        // Revision is read after SelectTaxpayer, so the query string carries whatever revision the
        // session holds once the selection is applied.
        Navigation.NavigateTo($"dash?seleccion={Session.Revision}");
        return Task.CompletedTask;
    });
}
