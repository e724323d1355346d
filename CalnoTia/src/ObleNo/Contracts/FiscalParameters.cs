/*
 * Positional request records that carry query parameters and compare by value rather than by
 * reference.
 */
using System;
using System.Collections.Generic;

namespace ObleNo.Contracts;

public sealed record FiscalParametersRequest(string Mac, string RfcContribuyente);
public sealed record DuplicateRequest(string Mac, string RfcContribuyente, int Ejercicio, int Periodo, string TipoConsulta)
{
    /// <summary>
    /// Defaults to an empty array, so a request built without setting Tipo reads an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<DuplicateEffect> Tipo { get; init; } = Array.Empty<DuplicateEffect>();
}
public sealed record DuplicateEffect(string TipoDeComprobante);
public sealed record EfosRequest(string Mac, string RfcContribuyente, string Consulta, string TipoE, int Ejercicio, string TipoP, int Periodo);
