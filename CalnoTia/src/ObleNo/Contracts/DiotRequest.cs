/*
 * Immutable positional record carrying Mac, RfcContribuyente, Ejercicio and Periodo, all required.
 */
namespace ObleNo.Contracts;
public sealed record DiotRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo);
