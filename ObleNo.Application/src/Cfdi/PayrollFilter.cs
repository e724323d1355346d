/*
 * Holds the user's payroll choices and the request record that PayrollService builds from them,
 * adding the device and taxpayer RFC, before calling the payroll API.
 */
namespace ObleNo.Application.Cfdi;

/// <summary>Ejercicio, dirección y período mensual.</summary>
public sealed record PayrollFilter(string Direction = "", int Year = 0, int Period = 0);

    /// <summary>
    /// Periodo defaults to 0, and QueryAsync passes the filter's period through unchanged.
    /// </summary>
    public sealed record PayrollRequest(string Mac, string RfcContribuyente, int Ejercicio,
        string TipoConsulta, int Periodo = 0)
    {
        public string Mac { get; init; } = Mac;
        public string RfcContribuyente { get; init; } = RfcContribuyente;
        public int Ejercicio { get; init; } = Ejercicio;
        public string TipoConsulta { get; init; } = TipoConsulta;
        public int Periodo { get; init; } = Periodo;
    }
