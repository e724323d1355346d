/*
 * Does the same split and totals as the IEPS presentation, but for IVA. Rows of one direction are
 * kept, and each field name is mapped to a column by a fixed switch instead of reflection, so only
 * the nine listed column names are accepted.
 */
using CalnoTia.Objetos.VisorSAT;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleNo.Application.Cfdi;
public sealed class TransferredIvaPresentation
{
    /// <summary>
    /// Filtering happens once in the constructor, keeping arrays of rows whose TipoConsulta equals
    /// direction exactly. The computed totals below sum them again on every read.
    /// </summary>
    public TransferredIvaPresentation(TransferredTaxesResult result, string direction) { Direction = direction; IncomeRows = result.Incomes.Where(x => x.TipoConsulta == direction).ToArray(); PaymentRows = result.Payments.Where(x => x.TipoConsulta == direction).ToArray(); }
    public string Direction { get; }
    public IReadOnlyList<olstVisorSATIngresosRDetalle> IncomeRows { get; }
    public IReadOnlyList<olstVisorSATPagosRDetalle> PaymentRows { get; }
    public int IncomeCount => IncomeRows.Count;
    public int PaymentCount => PaymentRows.Count;
    public decimal Subtotal => IncomeRows.Sum(x => x.SubTotal);
    public decimal Discounts => IncomeRows.Sum(x => x.Descuento);
    public decimal NetSubtotal => IncomeRows.Sum(x => x.SubTotalNeto);
    /// <summary>
    /// Unlike the other totals, this base sums payment rows rather than income rows.
    /// </summary>
    public decimal PaymentBase => PaymentRows.Sum(x => x.TotalTrasladosBaseIVA);
    /// <summary>
    /// Any source other than Income reads payment rows.
    /// </summary>
    public decimal Value(IvaIntegrationSource source, IvaIntegrationField field)
        => source == IvaIntegrationSource.Income ? IncomeRows.Sum(x => IncomeValue(x, field.Property)) : PaymentRows.Sum(x => PaymentValue(x, field.Property));
    public IReadOnlyList<olstVisorSATIngresosRDetalle> IncomeDetail(IvaIntegrationField field)
        => IncomeRows.Where(x => x.TipoDeComprobante is "E" or "I" && IncomeValue(x, field.Property) != 0m).ToArray();
    public IReadOnlyList<olstVisorSATPagosRDetalle> PaymentDetail(IvaIntegrationField field)
        => PaymentRows.Where(x => PaymentValue(x, field.Property) != 0m).ToArray();
    /// <summary>
    /// Any key outside the nine names throws ArgumentOutOfRangeException, so a new field needs a
    /// case added here and in PaymentValue.
    /// </summary>
    private static decimal IncomeValue(olstVisorSATIngresosRDetalle x, string key) => key switch { "TotalTrasladosBaseNoObjeto" => x.TotalTrasladosBaseNoObjeto, "TotalTrasladosBaseIVAExento" => x.TotalTrasladosBaseIVAExento, "TotalTrasladosBaseIVA0" => x.TotalTrasladosBaseIVA0, "TotalTrasladosBaseIVA8" => x.TotalTrasladosBaseIVA8, "TotalTrasladosImpuestoIVA8" => x.TotalTrasladosImpuestoIVA8, "TotalTrasladosBaseIVA16" => x.TotalTrasladosBaseIVA16, "TotalTrasladosImpuestoIVA16" => x.TotalTrasladosImpuestoIVA16, "TotalTrasladosBaseIVAOtrasTasas" => x.TotalTrasladosBaseIVAOtrasTasas, "TotalTrasladosImpuestoIVAOtrasTasas" => x.TotalTrasladosImpuestoIVAOtrasTasas, _ => throw new ArgumentOutOfRangeException(nameof(key)) };
    /// <summary>
    /// Mirrors IncomeValue over payment rows, using the same nine keys.
    /// </summary>
    private static decimal PaymentValue(olstVisorSATPagosRDetalle x, string key) => key switch { "TotalTrasladosBaseNoObjeto" => x.TotalTrasladosBaseNoObjeto, "TotalTrasladosBaseIVAExento" => x.TotalTrasladosBaseIVAExento, "TotalTrasladosBaseIVA0" => x.TotalTrasladosBaseIVA0, "TotalTrasladosBaseIVA8" => x.TotalTrasladosBaseIVA8, "TotalTrasladosImpuestoIVA8" => x.TotalTrasladosImpuestoIVA8, "TotalTrasladosBaseIVA16" => x.TotalTrasladosBaseIVA16, "TotalTrasladosImpuestoIVA16" => x.TotalTrasladosImpuestoIVA16, "TotalTrasladosBaseIVAOtrasTasas" => x.TotalTrasladosBaseIVAOtrasTasas, "TotalTrasladosImpuestoIVAOtrasTasas" => x.TotalTrasladosImpuestoIVAOtrasTasas, _ => throw new ArgumentOutOfRangeException(nameof(key)) };
}
