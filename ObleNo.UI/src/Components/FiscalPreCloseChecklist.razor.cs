/*
 * Renders fiscal pre-close checks as sections, one per distinct Section value, each with a header
 * showing the section name and how many checks it holds, followed by a grid of check cards. Each
 * card shows title, description, a Spanish status label, the message, the finding count and, when
 * non-zero, an amount. Each card has an evidence button that is enabled only when the check has
 * evidence. Clicking it raises Selected with that check. The component keeps no state of its own
 * and rebuilds everything from the Checks parameter on each render.
 */
#pragma warning disable BL0007

using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorSAT;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public class FiscalPreCloseChecklist : ComponentBase
{
    /// <summary>
    /// Added as a bare, valueless attribute to every element this component emits, so stylesheet
    /// rules scoped to that attribute match only this component's markup.
    /// </summary>
    private const string Scope = "b-tzohpvjad4";

    [Parameter]
    public IReadOnlyList<FiscalPreCloseCheck> Checks { get; set; } = [];

    [Parameter]
    public EventCallback<FiscalPreCloseCheck> Selected { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position, not per item, so loop iterations reuse the
    /// same numbers and the SetKey calls are what let the diff tell repeated sections and cards
    /// apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // GroupBy keeps groups in the order their first check appears, so section order follows
        // the input list rather than being sorted by name.
        foreach (var section in Checks.GroupBy(x => x.Section))
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "preclose-section");
            builder.AddAttribute(2, Scope);
            // Keying by section name keeps each section's DOM tied to its name when sections are
            // added, removed or reordered between renders.
            builder.SetKey(section.Key);

            builder.OpenElement(3, "header");
            builder.AddAttribute(4, Scope);
            builder.AddMarkupContent(5, $"<span {Scope}></span>");
            builder.OpenElement(6, "h2");
            builder.AddAttribute(7, Scope);
            builder.AddContent(8, section.Key);
            builder.CloseElement();
            builder.OpenElement(9, "small");
            builder.AddAttribute(10, Scope);
            // Count() re-enumerates the group, so a section with three checks shows "3 controles".
            builder.AddContent(11, section.Count());
            builder.AddContent(12, " controles");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(13, "\n        ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "preclose-check-grid");
            builder.AddAttribute(16, Scope);
            foreach (var check in section)
            {
                builder.OpenElement(17, "article");
                builder.AddAttribute(18, "class", "preclose-check");
                // The enum name lowercased, e.g. Blocked becomes "blocked", gives stylesheets a
                // stable hook for colouring each card by status.
                builder.AddAttribute(19, "data-status", check.Status.ToString().ToLowerInvariant());
                builder.AddAttribute(20, Scope);
                // Check Ids must be unique within one section, because Blazor rejects duplicate
                // keys among siblings; the same Id in different sections is allowed since they sit
                // under different parents.
                builder.SetKey(check.Id);

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "preclose-check-heading");
                builder.AddAttribute(23, Scope);
                builder.AddMarkupContent(24, $"<span class=\"preclose-status-dot\" {Scope}></span>");
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, Scope);
                builder.OpenElement(27, "h3");
                builder.AddAttribute(28, Scope);
                builder.AddContent(29, check.Title);
                builder.CloseElement();
                builder.OpenElement(30, "p");
                builder.AddAttribute(31, Scope);
                builder.AddContent(32, check.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(33, "\n                ");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "preclose-check-result");
                builder.AddAttribute(36, Scope);
                builder.OpenElement(37, "strong");
                builder.AddAttribute(38, Scope);
                builder.AddContent(39, StatusLabel(check.Status));
                builder.CloseElement();
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, Scope);
                builder.AddContent(42, check.Message);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(43, "\n                ");
                builder.OpenElement(44, "footer");
                builder.AddAttribute(45, Scope);
                builder.OpenElement(46, "span");
                builder.AddAttribute(47, Scope);
                // "N0" adds group separators and no decimals in the current culture, e.g. 1234
                // renders as "1,234" under en-US.
                builder.AddContent(48, check.FindingCount.ToString("N0"));
                builder.AddMarkupContent(49, " hallazgos\n");
                // A zero amount hides both the separator dot and the currency text, so checks
                // without a monetary effect show only the finding count.
                if (check.Amount != 0m)
                {
                    builder.AddMarkupContent(50, " · ");
                    builder.AddContent(51, check.Amount.ToString("C2"));
                }
                builder.CloseElement();

                builder.AddMarkupContent(52, "\n                    ");
                builder.OpenComponent<IconButton>(53);
                // With no evidence items the button is disabled, so Selected is raised only for
                // checks that have something to show.
                builder.AddComponentParameter(54, "Disabled", check.Evidence.Count == 0);
                builder.AddComponentParameter(55, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Selected.InvokeAsync(check)));
                builder.AddAttribute(56, "ChildContent", (RenderFragment)(content => content.AddContent(57, "Ver evidencia")));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Maps each known status to its Spanish label; any other value, such as an undefined cast,
    /// falls back to "No evaluado".
    /// </summary>
    private static string StatusLabel(FiscalPreCloseStatus status) => status switch
    {
        FiscalPreCloseStatus.Ready => "Correcto",
        FiscalPreCloseStatus.Information => "Informativo",
        FiscalPreCloseStatus.Warning => "Revisar",
        FiscalPreCloseStatus.Blocked => "Bloquea cierre",
        _ => "No evaluado"
    };
}
