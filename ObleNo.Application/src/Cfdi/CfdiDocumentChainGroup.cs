using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Cadena comercial y de pagos agrupada por un folio fiscal raíz.
/// </summary>
public sealed record CfdiDocumentChainGroup(
    string RootUuid,
    string DisplayName,
    IReadOnlyList<CfdiDocumentChainEntry> Nodes,
    decimal InvoiceTotal,
    decimal CreditTotal,
    decimal PaymentTotal,
    decimal Balance)
{
    public bool HasRisk =>
        Nodes.Any(x => x.HasRisk);

    /// <summary>
    /// Risk outranks balance, and a balance within one peso either way counts as reconciled. For
    /// example, 1000 − 100 − 899.50 = 0.50 gives "Conciliada".
    /// </summary>
    public string Status =>
        HasRisk
            ? "Riesgo fiscal"
            : Math.Abs(Balance) <= 1.00m
                ? "Conciliada"
                : "Saldo pendiente";
}
