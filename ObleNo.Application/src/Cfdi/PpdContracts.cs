/*
 * Declares the PPD export kinds, the PPD parameters and query client, a document download client,
 * a local document service, and an analytical writer that takes rows, a direction string and a
 * taxpayer.
 */
using ObleNo.Contracts;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorCFDI;

namespace ObleNo.Application.Cfdi;

public enum PpdExportKind { Integration, Analytical, Balances }

public interface IPpdApiClient
{
    Task<ApiReply<olstVisorSATIngresosPpdP>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorSATIngresosPpdR>> QueryAsync(PpdRequest request, CancellationToken ct);
}

/// <summary>
/// Returns DocumentReply directly rather than wrapped in ApiReply, unlike the other clients here.
/// </summary>
public interface IDocumentApiClient { Task<DocumentReply> DownloadAsync(DocumentRequest request, CancellationToken ct); }
/// <summary>
/// All three operations address a document by the same relative path, so one path value can be
/// checked, saved and opened.
/// </summary>
public interface IWindowsDocumentService { Task<bool> ExistsAsync(string relativePath, CancellationToken ct); Task SaveAsync(string relativePath, byte[] contents, CancellationToken ct); Task OpenAsync(string relativePath, CancellationToken ct); }
public interface IPpdAnalyticalWriter { byte[] Write(IReadOnlyList<olstVisorSATInresosPPDR> rows, string direction, Access.Taxpayer taxpayer, CancellationToken ct); }
