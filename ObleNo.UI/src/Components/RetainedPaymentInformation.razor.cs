/*
 * Builds a per-concept tax summary for a Blazor component from the retention detail rows it
 * receives, grouping them by a fixed list of complement names and summing IEPS, IVA and ISR for
 * each.
 */
using CalnoTia.Objetos.VisorSAT;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ObleNo.UI.Components;

public partial class RetainedPaymentInformation
{
    /// <summary>
    /// Order here sets the summary order; rows match only on exact, case-sensitive equality with
    /// these strings.
    /// </summary>
    private static readonly string[] Names = ["Arrendamiento en fideicomiso","Derivados","Dividendos","Enajenacion de Acciones","Fideicomiso no Empresarial","Intereses","Intereses Hipotecarios","Pagos a Extranjeros","Planes de Retiro","Premios","Sector Financiero","Plataformas Tecnologicas"];
    [Parameter] public IReadOnlyList<olstVisorSATRetencionesRDetalle> Rows { get; set; } = Array.Empty<olstVisorSATRetencionesRDetalle>();
    [Parameter] public string Direction { get; set; } = "";
    [Parameter] public EventCallback<string> Detail { get; set; }
    [Parameter] public EventCallback<string> Concepts { get; set; }
    /// <summary>
    /// Recomputed on each access; rows whose Complemento is not listed are left out, and a name
    /// without rows yields zeros.
    /// </summary>
    private IReadOnlyList<ComplementoPagoItemModel> Summary => Names.Select(name=>new ComplementoPagoItemModel(name,Rows.Where(x=>x.Complemento==name).ToArray())).ToArray();
    private static string AmountClass(decimal amount)=>amount==0m?"amount-zero":"amount-active";
    /// <summary>
    /// Any other value, including empty, shows as Resultados.
    /// </summary>
    private string DirectionText => Direction is "Emitidos" or "Recibidos" ? Direction : "Resultados";
    private sealed class ComplementoPagoItemModel(string concepto,IReadOnlyList<olstVisorSATRetencionesRDetalle> rows)
    {
        public string Concepto { get; } = concepto;
        public decimal IEPS => rows.Sum(x=>x.TotalesImpuestoIEPS);
        public decimal IVA => rows.Sum(x=>x.TotalesImpuestoIVA);
        public decimal ISR => rows.Sum(x=>x.TotalesImpuestoISR);
        public bool HasMovements => IEPS!=0m || IVA!=0m || ISR!=0m;
    }
}
