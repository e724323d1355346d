/*
 * Groups explorer documents of kind Comprobante into chains under a root folio, totals each chain
 * and orders the chains for display. Build collects the distinct invoice UUIDs and picks a
 * fallback root. It then gives each document a root through Root and groups case-insensitively.
 * Create turns each group into a chain: it orders the nodes with EffectOrder, builds entries
 * through Node and Amount, and sums the amounts by effect. Chains with risk come first, then those
 * with the largest year, then the largest month, then the largest day found among their nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleNo.Application.Cfdi;

public static class CfdiDocumentChainProjector
{
    public static IReadOnlyList<CfdiDocumentChainGroup> Build(
        CfdiExplorerResult result)
    {
        var documents = result.Documents
            .Where(x => x.Kind == CfdiExplorerDocumentKind.Comprobante)
            .ToArray();

        // With no comprobantes there is nothing to group, so an empty list is returned.
        if (documents.Length == 0)
            return [];

        var invoiceUuids = documents
            .Where(x => x.Effect == "I")
            .Select(x => x.Uuid)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The fallback root is an invoice UUID equal to the query, or else the only invoice, or
        // else the trimmed query in Uuid mode, or else an empty string. Root treats the empty
        // string as having no fallback.
        var fallbackRoot = invoiceUuids.FirstOrDefault(x =>
            x.Equals(result.Query, StringComparison.OrdinalIgnoreCase))
            ?? (invoiceUuids.Length == 1
                ? invoiceUuids[0]
                : result.Mode == CfdiExplorerSearchMode.Uuid
                    ? result.Query.Trim()
                    : "");

        // The index is the position in the filtered array. It breaks ordering ties inside a group
        // and makes every entry key distinct.
        return documents
            .Select((document, index) => new Candidate(
                document,
                index,
                Root(document, invoiceUuids, fallbackRoot)))
            .GroupBy(x => x.Root, StringComparer.OrdinalIgnoreCase)
            .Select(Create)
            .OrderByDescending(x => x.HasRisk)
            .ThenByDescending(x => x.Nodes.Max(n => n.Document.Year))
            .ThenByDescending(x => x.Nodes.Max(n => n.Document.Month))
            .ThenByDescending(x => x.Nodes.Max(n => n.Document.Day))
            .ToArray();
    }

    private static CfdiDocumentChainGroup Create(
        IGrouping<string, Candidate> group)
    {
        // Nodes run invoices, credits, payments, payroll and then others, keeping input order
        // within each effect.
        var nodes = group
            .OrderBy(x => EffectOrder(x.Document.Effect))
            .ThenBy(x => x.Index)
            .Select(x => Node(x.Document, group.Key, x.Index))
            .ToArray();

        var invoices = nodes
            .Where(x => x.Document.Effect == "I")
            .Sum(x => x.AppliedAmount);

        var credits = nodes
            .Where(x => x.Document.Effect == "E")
            .Sum(x => x.AppliedAmount);

        var payments = nodes
            .Where(x => x.Document.Effect == "P")
            .Sum(x => x.AppliedAmount);

        // GroupBy never yields an empty group, so nodes[0] always exists as the last resort.
        var root = nodes.FirstOrDefault(x =>
            x.Document.Uuid.Equals(group.Key, StringComparison.OrdinalIgnoreCase))
            ?? nodes.FirstOrDefault(x => x.Document.Effect == "I")
            ?? nodes[0];

        var display = string.IsNullOrWhiteSpace(root.Document.Series) &&
                          string.IsNullOrWhiteSpace(root.Document.Folio)
            ? Short(group.Key)
            : $"{root.Document.Series} {root.Document.Folio}".Trim();

        // Balance is invoices minus credits minus payments. For example, 1000 - 100 - 850 gives
        // 50, which Status reports as pending because it exceeds 1.00. Effect N and unknown
        // effects stay in Nodes but enter no total.
        return new CfdiDocumentChainGroup(
            group.Key,
            display,
            nodes,
            invoices,
            credits,
            payments,
            invoices - credits - payments);
    }

    private static CfdiDocumentChainEntry Node(
        CfdiExplorerDocument document,
        string rootUuid,
        int index)
    {
        var display = string.IsNullOrWhiteSpace(document.Series) &&
                      string.IsNullOrWhiteSpace(document.Folio)
            ? Short(document.Uuid)
            : $"{document.Series} {document.Folio}".Trim();

        var kind = document.Effect switch
        {
            "I"
                => "Factura origen",
            "E"
                => "Nota de crédito",
            "P"
                => "Complemento de pago",
            "N"
                => "Recibo de nómina",
            _
                => "CFDI relacionado"
        };

        // For credits and other effects the relation is Vinculo, then Origen, then a fixed label.
        var relation = document.Effect switch
        {
            "I" => "Documento origen",
            "P" => $"Pago aplicado a {Short(rootUuid)}",
            _ => First(
                document.Comprobante?.Vinculo,
                document.Comprobante?.Origen,
                "Documento relacionado")
        };

        var amount = Amount(document);

        return new CfdiDocumentChainEntry(
            $"{document.Key}|{rootUuid}|{index}",
            rootUuid,
            document,
            kind,
            display,
            relation,
            amount);
    }

    private static string Root(
        CfdiExplorerDocument document,
        IReadOnlyList<string> invoiceUuids,
        string fallback)
    {
        // The root is chosen in this order: an explicit IdDocumento, an invoice's own Uuid, a
        // Vinculo that names a known invoice, the fallback, and finally the document's own Uuid,
        // which places it in a chain of its own.
        var root = document.Comprobante?.IdDocumento?.Trim() ?? "";
        if (root.Length > 0)
            return root;

        if (document.Effect == "I")
            return document.Uuid;

        var relation = document.Comprobante?.Vinculo?.Trim() ?? "";
        var related = invoiceUuids.FirstOrDefault(x =>
            x.Equals(relation, StringComparison.OrdinalIgnoreCase));

        if (related is not null)
            return related;

        return fallback.Length > 0 ? fallback : document.Uuid;
    }

    private static decimal Amount(CfdiExplorerDocument document)
    {
        // Payments take ImpPagado, then Monto, skipping zeros. For example, ImpPagado 0 with Monto
        // -500 gives 500. Every path returns an absolute value.
        if (document.Effect == "P")
        {
            var raw = document.Comprobante;

            if (raw is not null)
            {
                if (raw.ImpPagado != 0m)
                    return Math.Abs(raw.ImpPagado);

                if (raw.Monto != 0m)
                    return Math.Abs(raw.Monto);
            }
        }

        return Math.Abs(document.Total);
    }

    private static string First(
        params string?[] values)
    {
        return values.FirstOrDefault(
                x => !string.IsNullOrWhiteSpace(x))
            ?? "Documento relacionado";
    }

    /// <summary>
    /// Unknown effects sort after all known ones.
    /// </summary>
    private static int EffectOrder(string effect)
    {
        return effect switch
        {
            "I" => 0,
            "E" => 1,
            "P" => 2,
            "N" => 3,
            _ => 4
        };
    }

    private static string Short(string value)
    {
        // A 36-character UUID becomes its first 10 characters, an ellipsis and its last 5, which
        // is 16 characters. Values of up to 16 characters are returned unchanged.
        return value.Length <= 16
            ? value
            : value[..10] + "…" + value[^5..];
    }

    private sealed record Candidate(
        CfdiExplorerDocument Document,
        int Index,
        string Root);
}
