/*
 * Renders nothing and, on initialization, navigates to "acceso", replacing the current history
 * entry so going back does not return here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class RedirectToAccess: ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    protected override void OnInitialized()
        => Navigation.NavigateTo("acceso", false, true);

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;
}
