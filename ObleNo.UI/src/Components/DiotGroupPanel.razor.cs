/*
 * Parameters for a panel that lists DIOT groups under heading text with defaults, plus an optional
 * label formatter.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;

namespace ObleNo.UI.Components;

public partial class DiotGroupPanel
{
    [Parameter] public string Eyebrow { get; set; } = "CLASIFICACIÓN DIOT";
    [Parameter] public string Title { get; set; } = "Clasificación";
    [Parameter] public string Tone { get; set; } = "cyan";
    [Parameter] public IReadOnlyList<DiotGroup> Groups { get; set; } = Array.Empty<DiotGroup>();
    [Parameter] public Func<string, string>? Display { get; set; }

    /// <summary>
    /// With no Display function, or one that returns null, the raw value is shown unchanged.
    /// </summary>
    private string Label(string value) => Display?.Invoke(value) ?? value;
}
