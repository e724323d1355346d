/*
 * Pairs a workspace item of any type with a boolean Pdf flag.
 */
namespace ObleNo.UI.Components;

public sealed record FiscalWorkspaceDocumentRequest<TItem>(TItem Item, bool Pdf);
