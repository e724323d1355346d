/*
 * Immutable records describe an XML reading run: one entry per file, progress updates, and a final
 * summary with counts and items.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;


namespace ObleNo.Application.Tools;

public sealed record XmlReadingItem(
    string Path,
    string FileName,
    string Uuid,
    string RfcEmisor,
    string RfcReceptor,
    string Direction,
    string Portal,
    string VoucherType,
    bool CanProcess,
    string Status,
    string Message);

/// <summary>
/// Current and Total default to zero, so an update can carry only a stage and message.
/// </summary>
public sealed record XmlReadingProgress(
    string Stage,
    string Message,
    int Current = 0,
    int Total = 0);

/// <summary>
/// The counts are plain fields, not computed from Items.
/// </summary>
public sealed record XmlReadingResult(
    int Selected,
    int Valid,
    int Uploaded,
    int ProcessedGroups,
    IReadOnlyList<XmlReadingItem> Items,
    string Message);
