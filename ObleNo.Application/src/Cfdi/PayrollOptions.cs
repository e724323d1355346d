/*
 * Wraps the payroll parameters reply so callers can list the years available for each direction.
 * It also rejects filters whose direction or year is not among them before a query is sent.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Access;

namespace ObleNo.Application.Cfdi;

public sealed class PayrollOptions(olstVisorSATNominasP data)
{
    /// <summary>
    /// A null list counts as empty, and years of zero or below are dropped. The result is distinct
    /// and ascending.
    /// </summary>
    public IReadOnlyList<int> Years(string direction) => (data.lstNominaEjercicioPago ?? [])
        .Where(x => x.Tipo == direction && x.NominaEjercicioPago > 0)
        .Select(x => x.NominaEjercicioPago).Distinct().Order().ToArray();

    public void Validate(PayrollFilter filter)
    {
        // Only direction and year are checked here; QueryAsync checks the period separately.
        if (filter.Direction is not ("Emitidos" or "Recibidos") || !Years(filter.Direction).Contains(filter.Year))
        {
            throw new WorkflowException("Selecciona tipo de consulta y ejercicio disponibles.");
        }
    }
}
