/*
 * Holds the sales and accounting rows read from a workbook, and the file name, row counts and
 * message reported after an import.
 */
using System.Collections.Generic;

namespace ObleNo.Application.Tools;

public sealed record GardabexWorkbookData(
    IReadOnlyList<GardabexSalesImportRow> Sales,
    IReadOnlyList<GardabexAccountingImportRow> Accounting);

public sealed record GardabexImportResult(string FileName, int SalesRows, int AccountingRows, string Message);
