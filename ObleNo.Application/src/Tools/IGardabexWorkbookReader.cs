/*
 * Parses a workbook at a path synchronously, using the taxpayer RFC, into GardabexWorkbookData.
 */
using System.Threading;

namespace ObleNo.Application.Tools
{
    public interface IGardabexWorkbookReader
    {
        GardabexWorkbookData Read(string path, string taxpayerRfc, CancellationToken ct);
    }
}
