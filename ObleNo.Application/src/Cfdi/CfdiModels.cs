/*
 * Declares the UUID search client, a service that saves Excel bytes under a suggested name, and a
 * writer that renders cancelled-CFDI rows into report bytes. When no title is given, the writer's
 * title defaults to "Busqueda".
 */
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDI;

namespace ObleNo.Application.Cfdi;

public interface ICfdiApiClient
{
    Task<ApiReply<List<oVisorCfdiCancelados>>> SearchUuidAsync(UuidRequest request, CancellationToken ct);
}

public interface IReportFileService
{
    Task<string?> SaveExcelAsync(string suggestedName, byte[] data, CancellationToken ct);
}

public interface IUuidReportWriter
{
    byte[] Write(IReadOnlyList<oVisorCfdiCancelados> rows, IReadOnlyList<string> columns, Access.Taxpayer taxpayer, DateTime date, CancellationToken ct, string title = "Busqueda");
}
