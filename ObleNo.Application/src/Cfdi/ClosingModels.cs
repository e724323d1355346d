/*
 * Groups the API contracts for closing-time fiscal views: pre-close, dashboard, duplicates and
 * EFOS, nonconforming CFDI and CFDI status, plus a generic grid report writer. Four of the five
 * clients pair a ParametersAsync call with a QueryAsync call that takes a view-specific request.
 * The fiscal viewer instead has separate parameter and query calls for duplicates and for EFOS.
 */
using ObleNo.Contracts;
using CalnoTia.VisorCFDI;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorCFDI;
using CalnoTia.Objetos.Dash;

namespace ObleNo.Application.Cfdi;

public enum FiscalPreCloseStatus { Ready, Information, Warning, Blocked, Error }

public interface IFiscalPreCloseApiClient
{
    /// <summary>
    /// Pre-close parameters come back as CfdiStatusParameters, the same type the CFDI status client
    /// returns.
    /// </summary>
    Task<ApiReply<CfdiStatusParameters>> ParametersAsync(FiscalPreCloseApiRequest request, CancellationToken ct);
    Task<ApiReply<FiscalPreCloseApiData>> QueryAsync(FiscalPreCloseApiRequest request, CancellationToken ct);
}
public interface IDashboardApiClient
{
    Task<ApiReply<lstVisorDashP>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorDashR>> QueryAsync(DashboardRequest request, CancellationToken ct);
}
public interface IFiscalViewerApiClient
{
    Task<ApiReply<List<oVisorDuplicadosP>>> DuplicateParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorDuplicados>> DuplicatesAsync(DuplicateRequest request, CancellationToken ct);
    Task<ApiReply<List<oVisorEfosP>>> EfosParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<lstVisorEfos>> EfosAsync(EfosRequest request, CancellationToken ct);
}
public interface INonconformingApiClient
{
    Task<ApiReply<List<oVisorCFDINoConformesGuiaSATP>>> ParametersAsync(FiscalParametersRequest request, CancellationToken ct);
    Task<ApiReply<List<oVisorCFDINoConformesGuiaSATR>>> QueryAsync(NonconformingRequest request, CancellationToken ct);
}
public interface ICfdiStatusApiClient
{
    Task<ApiReply<CfdiStatusParameters>> ParametersAsync(CfdiStatusParametersRequest request, CancellationToken ct);
    Task<ApiReply<List<oVisorCfdiCancelados>>> QueryAsync(CfdiStatusRequest request, CancellationToken ct);
    /// <summary>
    /// Takes the same request and returns the same row type as QueryAsync, so callers can treat
    /// both results alike.
    /// </summary>
    Task<ApiReply<List<oVisorCfdiCancelados>>> QueryPendientesAsync(CfdiStatusRequest request, CancellationToken ct);
}
public interface IGridReportWriter
{
    /// <summary>
    /// Unlike IUuidReportWriter, this writer is generic over the row type and has no default title.
    /// </summary>
    byte[] Write<T>(IReadOnlyList<T> rows, IReadOnlyList<string> columns, Access.Taxpayer taxpayer, DateTime date, CancellationToken ct, string title);
}
