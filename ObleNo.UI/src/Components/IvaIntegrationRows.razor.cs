/*
 * Builds a fixed list of transferred-IVA rows and takes the presentation, source, busy flag and a
 * detail callback from the parent. Each row pairs a display label with a base field and, for taxed
 * rates, a tax field. Both fields are looked up by property name in IvaIntegrationFields.All.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class IvaIntegrationRows : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public TransferredIvaPresentation Presentation { get; set; } = default!;

    [Parameter]
    public IvaIntegrationSource Source { get; set; } = default!;

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback<IvaDetailRequest> Detail { get; set; }

    /// <summary>
    /// Rows appear in the listed order, and only the 8%, 16% and other-rate rows carry a tax field.
    /// nameof ties each lookup key to a real olstVisorSATIngresosRDetalle member, so renaming that
    /// member updates the key.
    /// </summary>
    private readonly IReadOnlyList<IvaRow> Rows =
    [
        Create("Base no objeto", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosBaseNoObjeto)),
        Create("Base exento", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosBaseIVAExento)),
        Create("Base IVA 0%", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosBaseIVA0)),
        Create("Base IVA 8%", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosBaseIVA8), "Impuesto IVA 8%", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosImpuestoIVA8)),
        Create("Base IVA 16%", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosBaseIVA16), "Impuesto IVA 16%", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosImpuestoIVA16)),
        Create("Base IVA otras tasas", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosBaseIVAOtrasTasas), "Impuesto IVA otras tasas", nameof(olstVisorSATIngresosRDetalle.TotalTrasladosImpuestoIVAOtrasTasas))
    ];

    private static IvaRow Create(
        string baseLabel,
        string baseProperty,
        string? taxLabel = null,
        string? taxProperty = null)
    {
        // Single throws if no entry or more than one entry matches. A missing or duplicated field
        // therefore fails when the component instance is created, not when it renders.
        var baseField = IvaIntegrationFields.All.Single(x => x.Property == baseProperty);
        var taxField = taxProperty is null
            ? null
            : IvaIntegrationFields.All.Single(x => x.Property == taxProperty);

        return new IvaRow(CleanBaseLabel(baseLabel), baseField, taxField);
    }

    /// <summary>
    /// Removes the whole word "Base" in any case and trims the result. For example, "Base IVA 16%"
    /// becomes "IVA 16%", while a word like "Baseline" is left alone because of the word
    /// boundaries. Null input yields an empty string.
    /// </summary>
    private static string CleanBaseLabel(string rawLabel) =>
        System.Text.RegularExpressions.Regex.Replace(
            rawLabel ?? string.Empty,
            @"\bBase\b",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        ).Trim();

    private sealed record IvaRow(string Label, IvaIntegrationField BaseField, IvaIntegrationField? TaxField);
}
