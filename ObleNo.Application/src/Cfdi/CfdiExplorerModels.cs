/*
 * Defines the explorer's search modes (UUID or RFC), the two document kinds, and an API client
 * with a fiscal UUID search and an RFC history search.
 */
using ObleNo.Contracts;
using CalnoTia.VisorCFDI;

namespace ObleNo.Application.Cfdi;

public enum CfdiExplorerSearchMode
{
    Uuid,
    Rfc
}

public enum CfdiExplorerDocumentKind
{
    Comprobante,
    Nomina
}

public interface ICfdiExplorerApiClient
{
    Task<ApiReply<CfdiInfoFiscalUUIDResultado>> SearchFiscalUuidAsync(UuidRequest request, CancellationToken ct);
    Task<ApiReply<HistorialRfcResultado>> SearchRfcHistoryAsync(CfdiHistoryRequest request, CancellationToken ct);
}
