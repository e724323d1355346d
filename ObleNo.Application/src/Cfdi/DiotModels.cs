/*
 * Declares the DIOT API client, with parameter, query, generate and update calls, and a service
 * that saves text bytes under a suggested name. Query and generate both return DiotRow lists,
 * while update returns an untyped object payload.
 */
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public interface IDiotApiClient
{
    Task<ApiReply<CfdiStatusParameters>> ParametersAsync(CfdiStatusParametersRequest request, CancellationToken ct);
    Task<ApiReply<List<DiotRow>>> QueryAsync(DiotRequest request, CancellationToken ct);
    Task<ApiReply<List<DiotRow>>> GenerateAsync(DiotGenerateRequest request, CancellationToken ct);
    Task<ApiReply<object>> UpdateAsync(DiotUpdateRequest request, CancellationToken ct);
}
public interface IDiotTextFileService
{
    Task<string?> SaveTextAsync(string suggestedName, byte[] data, CancellationToken ct);
}
