/*
 * Renders DiotRow records as an editable grid whose columns are driven by the static Columns
 * table. Each cell's text is read from the row by reflection on the column's property name. Edits
 * are not written to the row here: they go to the parent as a CellChange carrying the raw text and
 * the column's numeric flag. Adding and removing rows is likewise left to the parent's callbacks,
 * with CanRemove deciding which rows may be removed. After the first render a DiotGridInterop is
 * created and bound to the editor root element, and it is disposed together with the component.
 */
using ObleNo.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;

namespace ObleNo.UI.Components;

/// <summary>Grilla editable para manipular renglones DIOT con muchos campos.</summary>
public partial class DiotEditableGrid : IAsyncDisposable
{
    /// <summary>
    /// Each entry pairs a DiotRow property name, written with nameof so a renamed property fails to
    /// compile, with a header label and a Numeric flag. CellValue uses that flag to choose decimal
    /// formatting, and it travels on to the parent in every CellChange.
    /// </summary>
    private static readonly IReadOnlyList<Column> Columns = new[]
    {
        new Column(nameof(DiotRow.DT_TipoTercero), "Tipo tercero", false),
        new Column(nameof(DiotRow.DT_TipoOperacion), "Tipo operación", false),
        new Column(nameof(DiotRow.DT_RFC), "RFC", false),
        new Column(nameof(DiotRow.DT_IdFiscal), "ID fiscal", false),
        new Column(nameof(DiotRow.DT_NombreExtranjero), "Nombre extranjero", false),
        new Column(nameof(DiotRow.DT_Pais), "País", false),
        new Column(nameof(DiotRow.DT_LugarJurisdiccionFiscal), "Jurisdicción fiscal", false),
        new Column(nameof(DiotRow.VA_ActosPagadosFronteraNorte), "Actos pagados frontera norte", true),
        new Column(nameof(DiotRow.VA_DevDescBonFronteraNorte), "Dev./desc./bon. frontera norte", true),
        new Column(nameof(DiotRow.VA_ActosPagadosFronteraSur), "Actos pagados frontera sur", true),
        new Column(nameof(DiotRow.VA_DevDescBonFronteraSur), "Dev./desc./bon. frontera sur", true),
        new Column(nameof(DiotRow.VA_Base16), "Base 16%", true),
        new Column(nameof(DiotRow.VA_DevDescBon16), "Dev./desc./bon. 16%", true),
        new Column(nameof(DiotRow.VA_Import16), "Importación tangible 16%", true),
        new Column(nameof(DiotRow.VA_DevDescBonImpor16), "Dev./desc./bon. importación tangible", true),
        new Column(nameof(DiotRow.VA_ImporIntang16), "Importación intangible 16%", true),
        new Column(nameof(DiotRow.VA_DevDescBonImporIntang16), "Dev./desc./bon. importación intangible", true),
        new Column(nameof(DiotRow.SA_FronteraNorte8), "IVA acreditable frontera norte", true),
        new Column(nameof(DiotRow.SA_FronteraNorteProporcion8), "IVA proporción frontera norte", true),
        new Column(nameof(DiotRow.SA_FonteraSur8), "IVA acreditable frontera sur", true),
        new Column(nameof(DiotRow.SA_FonteraSurProporcion8), "IVA proporción frontera sur", true),
        new Column(nameof(DiotRow.SA_IVA16), "IVA acreditable 16%", true),
        new Column(nameof(DiotRow.SA_IVAProporcion16), "IVA proporción 16%", true),
        new Column(nameof(DiotRow.SA_IVAImportTang16), "IVA importación tangible", true),
        new Column(nameof(DiotRow.SA_IVAImportTangProporcion16), "IVA proporción importación tangible", true),
        new Column(nameof(DiotRow.SA_IVAImportIntang16), "IVA importación intangible", true),
        new Column(nameof(DiotRow.SA_IVAImportIntangProporcion16), "IVA proporción importación intangible", true),
        new Column(nameof(DiotRow.NA_ProporcionFronteraNorte), "No acreditable proporción frontera norte", true),
        new Column(nameof(DiotRow.NA_NocumpleRequisitosFronteraNorte), "No cumple requisitos frontera norte", true),
        new Column(nameof(DiotRow.NA_PorActExentasActFronteraNorte), "Actos exentos frontera norte", true),
        new Column(nameof(DiotRow.NA_PorActNoObjetoFronteraNorte), "Actos no objeto frontera norte", true),
        new Column(nameof(DiotRow.NA_ProporcionFronteraSur), "No acreditable proporción frontera sur", true),
        new Column(nameof(DiotRow.NA_NoCumpleRequisitosFronteraSur), "No cumple requisitos frontera sur", true),
        new Column(nameof(DiotRow.NA_PorActExentasActFronteraSur), "Actos exentos frontera sur", true),
        new Column(nameof(DiotRow.NA_PorActNoObjetoFronteraSur), "Actos no objeto frontera sur", true),
        new Column(nameof(DiotRow.NA_Proporción16), "No acreditable proporción 16%", true),
        new Column(nameof(DiotRow.NA_NoCumpleRequisitos16), "No cumple requisitos 16%", true),
        new Column(nameof(DiotRow.NA_PorActExentasActPag16), "Actos exentos 16%", true),
        new Column(nameof(DiotRow.NA_ActNoObjetoActPag16), "Actos no objeto 16%", true),
        new Column(nameof(DiotRow.NA_ProporciónActImportacionADUANATang16), "Proporción importación aduana tangible", true),
        new Column(nameof(DiotRow.NA_NoCumpleRequisitosImportaciónADUANATang16), "No cumple importación aduana tangible", true),
        new Column(nameof(DiotRow.NA_ActExentasImportaciónADUANATang16), "Exentos importación aduana tangible", true),
        new Column(nameof(DiotRow.NA_ActNoObjetoImportacionADUANATangs16), "No objeto importación aduana tangible", true),
        new Column(nameof(DiotRow.NA_ProporcionActImportBienesIntang16), "Proporción importación intangible", true),
        new Column(nameof(DiotRow.NA_NoCumpleRequisitoActImportacionBienesIntang16), "No cumple importación intangible", true),
        new Column(nameof(DiotRow.NA_ActExentasActImportBienesIntang16), "Exentos importación intangible", true),
        new Column(nameof(DiotRow.NA_NoObjetoActImportBienesIntang16), "No objeto importación intangible", true),
        new Column(nameof(DiotRow.DA_IVARetenido), "IVA retenido", true),
        new Column(nameof(DiotRow.DA_ACTImportExentos), "Importaciones exentas", true),
        new Column(nameof(DiotRow.DA_Exentos), "Actos exentos", true),
        new Column(nameof(DiotRow.DA_Base0), "Base 0%", true),
        new Column(nameof(DiotRow.DA_NoObjetoNacional), "No objeto nacional", true),
        new Column(nameof(DiotRow.DA_NoObjetoSinEstablecNacional), "No objeto sin establecimiento", true),
        new Column(nameof(DiotRow.DA_EfectosFiscales), "Efectos fiscales", false)
    };

    /// <summary>
    /// Only filled in once the component has rendered, so it is passed to the interop from
    /// OnAfterRenderAsync and not earlier.
    /// </summary>
    private ElementReference editorRoot;
    /// <summary>
    /// Stays null until the first render finishes, or for good if the component is disposed before
    /// then, which DisposeAsync checks.
    /// </summary>
    private DiotGridInterop? interop;

    /// <summary>Renglones DIOT editables.</summary>
    [Parameter]
    public IReadOnlyList<DiotRow> Items { get; set; } = Array.Empty<DiotRow>();

    /// <summary>Indica si alguna operación está en progreso.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>Determina qué renglones pueden eliminarse desde la interfaz.</summary>
    [Parameter]
    public Func<DiotRow, bool>? CanRemove { get; set; }

    /// <summary>Se invoca al agregar una línea manual.</summary>
    [Parameter]
    public EventCallback AddRow { get; set; }

    /// <summary>Se invoca al eliminar un renglón manual.</summary>
    [Parameter]
    public EventCallback<DiotRow> RemoveRow { get; set; }

    /// <summary>Se invoca después de modificar cualquier campo expuesto por la DIOT.</summary>
    [Parameter]
    public EventCallback<CellChange> CellChanged { get; set; }

    /// <summary>
    /// Set by the framework's dependency injection before any lifecycle method runs.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Returns the display text for one cell, giving an empty string whenever there is nothing to
    /// show.
    /// </summary>
    private static string CellValue(DiotRow item, Column column)
    {
        // The property is looked up on every call; a name missing from DiotRow gives null here and
        // so an empty cell, not an exception.
        var value = typeof(DiotRow).GetProperty(column.PropertyName)?.GetValue(item);
        // For a numeric column holding a decimal, zero shows as blank and other values keep at
        // most two decimals without group separators, for example 12.3456 gives "12.35" and 1234.5
        // gives "1234.5" in a culture using a period as the decimal mark. Non-decimal or null
        // values fall through to ToString.
        return column.Numeric && value is decimal decimalValue
            ? decimalValue == 0 ? string.Empty : decimalValue.ToString("0.##", CultureInfo.CurrentCulture)
            : value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Forwards the raw, possibly null text unparsed; applying it to the row, and converting it for
    /// numeric columns, is up to the CellChanged handler.
    /// </summary>
    private Task ChangeCell(DiotRow item, Column column, string? value)
        => CellChanged.InvokeAsync(new CellChange(item, column.PropertyName, value, column.Numeric));

    /// <summary>
    /// Sets up the interop once the root element exists in the rendered output.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders return here, so only one interop instance is ever created per component.
        if (!firstRender)
            return;

        // Built from the injected runtime, which is available by the time any render has
        // completed.
        interop = new DiotGridInterop(JS);
        await interop.InitializeAsync(editorRoot);
    }

    /// <summary>
    /// Called by the framework when the component is removed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Skips cleanup when the first render never completed and no interop was created.
        if (interop is not null)
            await interop.DisposeAsync();
    }

    /// <summary>
    /// Private because the column table is fixed inside this component; the parent learns about a
    /// column only through the PropertyName and Numeric values copied into CellChange.
    /// </summary>
    private sealed record Column(string PropertyName, string Label, bool Numeric);

    /// <summary>Cambio individual de un campo DIOT.</summary>
    public sealed record CellChange(DiotRow Item, string PropertyName, string? Value, bool Numeric);
}
