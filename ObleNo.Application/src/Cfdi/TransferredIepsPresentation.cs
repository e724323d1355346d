/*
 * Splits a transferred-taxes result into the income and payment rows for one direction. It then
 * totals or filters IEPS columns picked by name, reading each value by reflection so that any
 * decimal property of the row type can be used.
 */
using CalnoTia.Objetos.VisorSAT;

namespace ObleNo.Application.Cfdi;
public sealed class TransferredIepsPresentation
{
    public string Direction { get; }
    public IReadOnlyList<olstVisorSATIngresosRDetalle> IncomeRows { get; }
    public IReadOnlyList<olstVisorSATPagosRDetalle> PaymentRows { get; }
    public int IncomeCount => IncomeRows.Count;
    public int PaymentCount => PaymentRows.Count;
    public decimal Subtotal => IncomeRows.Sum(x => x.SubTotal);
    public decimal Discounts => IncomeRows.Sum(x => x.Descuento);
    public decimal NetSubtotal => IncomeRows.Sum(x => x.SubTotalNeto);

    public TransferredIepsPresentation(TransferredTaxesResult result, string direction)
    {
        Direction = direction;
        // The arrays are built once here, so the counts and sums see a fixed snapshot of rows
        // whose TipoConsulta equals direction exactly.
        IncomeRows = result.Incomes.Where(x => x.TipoConsulta == direction).ToArray();
        PaymentRows = result.Payments.Where(x => x.TipoConsulta == direction).ToArray();
    }

    public decimal Value(IvaIntegrationSource source, IepsField field) 
        => source == IvaIntegrationSource.Income ? 
            IncomeRows.Sum(x => Read(x, field)) : PaymentRows.Sum(x => Read(x, field));

    public IReadOnlyList<olstVisorSATIngresosRDetalle> IncomeDetail(IepsField field) 
        => IncomeRows.Where(x => 
        x.TipoDeComprobante is "I" or "E" && Read(
            x, field) != 0m).ToArray();

    public IReadOnlyList<olstVisorSATPagosRDetalle> PaymentDetail(IepsField field) 
        => PaymentRows.Where(x => Read(x, field) != 0m).ToArray();

    private static decimal Read<T>(T row, IepsField field)
    {
        // A missing property or a null value throws here, and a value that is not a boxed decimal
        // fails at the cast.
        object? value = typeof(T).GetProperty(field.Property)?.GetValue(row);
        if (value is null) throw new InvalidOperationException($"La propiedad {field.Property} no existe en el CFDI.");
        return (decimal)value;
    }
}
