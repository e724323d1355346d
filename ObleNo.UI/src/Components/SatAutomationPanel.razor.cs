/*
 * Blazor component logic that keeps a working copy of a download configuration and forwards save,
 * run and cancel actions to its parent through callbacks. OnParametersSet replaces the copy only
 * when the configuration's identifying key changes, so the copy survives parent re-renders that
 * pass the same configuration. Save hands the parent a fresh clone of the copy.
 */
using CalnoTia.Objetos.Licencias;
using ObleNo.Application.Downloads;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;

public partial class SatAutomationPanel : ComponentBase
{
    [Parameter, EditorRequired] public oUsuarioContribuyenteDescargaSAT Configuration { get; set; } = new();
    [Parameter, EditorRequired] public SatAutomationSnapshot Snapshot { get; set; } = new("", "", false, null, null, []);
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<oUsuarioContribuyenteDescargaSAT> SaveConfiguration { get; set; }
    [Parameter] public EventCallback RunRequested { get; set; }
    [Parameter] public EventCallback CancelRequested { get; set; }

    private oUsuarioContribuyenteDescargaSAT draft = new();
    private string loadedConfigurationKey = "";
    /// <summary>
    /// Retention complements are listed only when retentions are included and invoices are not;
    /// with both flags set, or neither, the invoice list is used.
    /// </summary>
    private IReadOnlyList<string> Complements => draft.IncluirRetenciones && !draft.IncluirFacturas
        ? SatDownloadService.RetentionComplements
        : SatDownloadService.InvoiceComplements;

    protected override void OnParametersSet()
    {
        // Configurations sharing these three values count as the same one, so the copy and any
        // unsaved changes to it are kept.
        var key = $"{Configuration.MAC}|{Configuration.RFCContribuyente}|{Configuration.UsuarioContribuyenteID}";
        if (loadedConfigurationKey == key) return;
        loadedConfigurationKey = key;
        draft = Clone(Configuration);
    }

    private Task Save() => SaveConfiguration.InvokeAsync(Clone(draft));
    private Task RunNow() => RunRequested.InvokeAsync();
    private Task Cancel() => CancelRequested.InvokeAsync();

    /// <summary>
    /// This is a field-by-field copy, so a property left out of this list is lost on both load and
    /// save.
    /// </summary>
    private static oUsuarioContribuyenteDescargaSAT Clone(oUsuarioContribuyenteDescargaSAT x) => new()
    {
        ID = x.ID, UsuarioContribuyenteID = x.UsuarioContribuyenteID, MAC = x.MAC,
        RFCContribuyente = x.RFCContribuyente, Activo = x.Activo, IntervaloMinutos = x.IntervaloMinutos,
        ConsultarEmitidos = x.ConsultarEmitidos, ConsultarRecibidos = x.ConsultarRecibidos,
        ConsultarVigentes = x.ConsultarVigentes, FechaDesdeVigentes = x.FechaDesdeVigentes,
        FechaHastaVigentes = x.FechaHastaVigentes, ConsultarCancelados = x.ConsultarCancelados,
        FechaDesdeCancelados = x.FechaDesdeCancelados, FechaHastaCancelados = x.FechaHastaCancelados,
        IncluirFacturas = x.IncluirFacturas, IncluirRetenciones = x.IncluirRetenciones,
        TipoComprobante = x.TipoComprobante, Complemento = x.Complemento,
        UltimaEjecucion = x.UltimaEjecucion, ProximaEjecucion = x.ProximaEjecucion
    };
}
