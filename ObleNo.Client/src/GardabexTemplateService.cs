/*
 * Downloads a spreadsheet template relative to the HttpClient's base address and passes the bytes
 * to the report file service to save.
 */
using ObleNo.Application.Tools;

namespace ObleNo.Client;

public sealed class GardabexTemplateService(HttpClient http, ObleNo.Application.Cfdi.IReportFileService files) : IGardabexTemplateService
{
    public async Task<string> DownloadAsync(CancellationToken ct)
    {
        try
        {
            var bytes = await http.GetByteArrayAsync("BrareNorVtasContaC.xlsx", ct);
            // A null result from the save is treated as a cancelled download and turned into a
            // workflow exception.
            return await files.SaveExcelAsync("BrareNorVtasContaC.xlsx", bytes, ct) ?? throw new ObleNo.Application.Access.WorkflowException("La descarga de la plantilla fue cancelada.");
        }
        catch (HttpRequestException ex) { throw new ObleNo.Application.RemoteServiceException("No fue posible descargar la plantilla de BrareNor.", ex); }
    }
}
