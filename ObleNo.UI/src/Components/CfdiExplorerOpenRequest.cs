/*
 * Bundles a CFDI explorer document with a boolean Pdf flag as one request value.
 */
using ObleNo.Application.Cfdi;

namespace ObleNo.UI.Components;

public sealed record CfdiExplorerOpenRequest(CfdiExplorerDocument Document, bool Pdf);
