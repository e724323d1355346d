/*
 * Builds an analytical report file in memory from accounting result rows for one taxpayer,
 * returning the bytes synchronously.
 */
using ObleNo.Application.Access;
using System.Collections.Generic;
using System.Threading;

namespace ObleNo.Application.Tools
{
    public interface IGardabexAnalyticalWriter
    {
        byte[] Write(IReadOnlyList<GardabexAccountingResultRow> rows, Taxpayer taxpayer, CancellationToken ct);
    }
}
