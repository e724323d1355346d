/*
 * Immutable records for PPD document chains: a search filter, single documents classified by
 * effect code, groups of nodes with totals, balance and an incident flag, and a flat summary row.
 * A group derives its root from its nodes and its status from the incident flag.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;

namespace ObleNo.Application.Cfdi;

public sealed record PpdChainFilter(string Search = "", string Status = "Todos");

public sealed record PpdChainDocument(
    string Key,
    string ParentUuid,
    string Effect,
    string Title,
    string Subtitle,
    decimal Amount,
    string Status,
    olstVisorSATInresosPPDR Source)
{
    public bool IsRoot => Effect == "I";

    /// <summary>
    /// Any effect code not listed, including an empty string, maps to "neutral".
    /// </summary>
    public string Tone => Effect switch
    {
        "I" => "income",
        "E" => "expense",
        "P" => "payment",
        _ => "neutral"
    };
}

public sealed record PpdChainGroup(
    string RootUuid,
    string DisplayName,
    IReadOnlyList<PpdChainDocument> Nodes,
    decimal InvoiceTotal,
    decimal CreditTotal,
    decimal PaymentTotal,
    decimal Balance,
    bool HasIncident)
{
    /// <summary>
    /// Falls back to the first node when no node has effect "I"; an empty Nodes list throws here.
    /// </summary>
    public PpdChainDocument Root =>
        Nodes.FirstOrDefault(x => x.IsRoot) ?? Nodes[0];

    public string Status => HasIncident
        ? "Con diferencia"
        : "Conciliado";
}

public sealed record PpdChainSummary(
    string UUID,
    string Serie,
    string Folio,
    string Estado,
    decimal Factura,
    decimal Egresos,
    decimal Pagos,
    decimal Saldo,
    int Documentos);
