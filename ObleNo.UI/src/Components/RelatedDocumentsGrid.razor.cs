/*
 * Shows related-document rows in a grid, with a feedback area above it. The grid's columns are
 * built once, by reflection, from the row type's public properties. Each row has document actions
 * that open the related CFDI as PDF or XML through the document service, passing the component's
 * Direction. The grid's export request goes to the report service together with ReportTitle. Both
 * actions run through the inherited RunAsync, and the export result is written to Notice.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ObleNo.UI.Components;

public class RelatedDocumentsGrid : WorkflowComponent
{
    [Inject] private GridReportService Reports { get; set; } = default!;

    [Inject] private DocumentService Documents { get; set; } = default!;

    [Parameter] public IReadOnlyList<oVisorCfdiDocumentosRelacionados> Rows { get; set; } = System.Array.Empty<oVisorCfdiDocumentosRelacionados>();

    [Parameter] public string Direction { get; set; } = "";

    [Parameter] public string ReportTitle { get; set; } = "Documentos relacionados";

    /// <summary>
    /// Sets the order of the first columns: a property named here sorts at its index in this array,
    /// and a name with no matching property has no effect.
    /// </summary>
    private static readonly string[] leading =
    [
        "UUID",
        "TipoRelacion",
        "UUIDRelacion",
        "EstadoComprobanteRelacion",
        "UuidEnRelacion",
        "EstadoComprobante",
        "TipoDeComprobante",
        "FechaCFDI",
        "EmisorRFC",
        "ReceptorRFC",
        "Total"
    ];

    /// <summary>
    /// Built once for the row type and shared by every instance. Unlisted properties get the key
    /// leading.Length (11), so Total sorts at 10 and any other property comes after it. OrderBy is
    /// stable, so unlisted properties keep the order GetProperties returned. Five names get Spanish
    /// captions and the rest show the property name. Cell values that are not IComparable become
    /// null through the as cast.
    /// </summary>
    private static readonly IReadOnlyList<GridColumn<oVisorCfdiDocumentosRelacionados>> columns =
        typeof(oVisorCfdiDocumentosRelacionados)
            .GetProperties()
            .OrderBy(property =>
            {
                var index = System.Array.IndexOf(leading, property.Name);
                return index < 0 ? leading.Length : index;
            })
            .Select(property => new GridColumn<oVisorCfdiDocumentosRelacionados>(
                property.Name,
                property.Name switch
                {
                    "UUID" => "UUID del comprobante",
                    "UUIDRelacion" => "UUID relacionado",
                    "TipoRelacion" => "Tipo de relación",
                    "EstadoComprobanteRelacion" => "Estatus del relacionado",
                    "UuidEnRelacion" => "UUID en relación",
                    _ => property.Name
                },
                row => property.GetValue(row) as System.IComparable))
            .ToArray();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(0);
        builder.AddComponentParameter(1, "Error", Error);
        builder.AddComponentParameter(2, "Notice", Notice);
        builder.AddComponentParameter(3, "Busy", Busy);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.OpenComponent<IconGrid<oVisorCfdiDocumentosRelacionados>>(5);
        builder.AddComponentParameter(6, "Items", Rows);
        builder.AddComponentParameter(7, "Columns", columns);
        builder.AddComponentParameter(8, "Busy", Busy);
        builder.AddComponentParameter(9, "OnExport", EventCallback.Factory.Create<GridExport<oVisorCfdiDocumentosRelacionados>>(this, Export));
        // The fragment captures row, so each row's action buttons open that row's document. A pdf
        // value of true selects the .pdf extension and false selects .xml.
        builder.AddAttribute(10, "RowActions", (RenderFragment<oVisorCfdiDocumentosRelacionados>)(row => actions =>
        {
            actions.OpenComponent<IconDocumentActions>(11);
            actions.AddComponentParameter(12, "Busy", Busy);
            actions.AddComponentParameter(13, "Selected", EventCallback.Factory.Create<bool>(this, pdf => Open(row, pdf)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private Task Open(oVisorCfdiDocumentosRelacionados row, bool pdf)
        => RunAsync(() => Documents.OpenAsync(RelatedDocumentsService.Document(row, Direction), pdf ? ".pdf" : ".xml", Lifetime.Token));

    private Task Export(GridExport<oVisorCfdiDocumentosRelacionados> data)
        => RunAsync(async () =>
        {
            // A null result from ExportAsync is reported as a cancelled export; otherwise the
            // returned value is shown as the place where the report was saved.
            var saved = await Reports.ExportAsync(data.Rows, data.Columns, ReportTitle, Lifetime.Token);
            Notice = saved is null ? "Exportación cancelada." : $"Reporte guardado en {saved}";
        });
}
