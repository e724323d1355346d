/*
 * Queries, generates, saves and lists the years of DIOT rows for the selected taxpayer through an
 * API client. Results are wrapped in DiotResult, whose counts, totals and groupings are recomputed
 * from Rows on every access through the DiotCalculations helpers. Each DiotService call runs
 * Context first, which checks access, the cloud license and the taxpayer and captures the session
 * revision. After the await it runs Verify, so a taxpayer switch or lost access mid-call becomes
 * an exception rather than stale rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public sealed class DiotResult(int year, int period, IReadOnlyList<DiotRow> rows)
{
    public int Year { get; } = year;
    public int Period { get; } = period;
    public IReadOnlyList<DiotRow> Rows { get; } = rows;

    /// <summary>
    /// Counts distinct non-blank UUIDs, ignoring case, so several rows from one CFDI count as a
    /// single document.
    /// </summary>
    public int Documents => Rows.Select(x => x.UUID).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
    public int ThirdParties => Rows.Select(DiotCalculations.ThirdPartyId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
    /// <summary>
    /// Counts rows, not documents, that carry either risk field.
    /// </summary>
    public int Risks => Rows.Count(x => !string.IsNullOrWhiteSpace(x.CategoriaRiesgoFiscal) || !string.IsNullOrWhiteSpace(x.RiesgoFiscal));
    public decimal PaidActs => Rows.Sum(DiotCalculations.PaidActs);
    public decimal CreditableVat => Rows.Sum(DiotCalculations.CreditableVat);
    public decimal NonCreditableVat => Rows.Sum(DiotCalculations.NonCreditableVat);
    /// <summary>
    /// Sums the raw withheld amount. Unlike the other totals, it does not pass through a
    /// DiotCalculations helper.
    /// </summary>
    public decimal WithheldVat => Rows.Sum(x => x.DA_IVARetenido);

    public IReadOnlyList<DiotGroup> ThirdPartyTypes => GroupBy(x => x.DT_TipoTercero);
    public IReadOnlyList<DiotGroup> OperationTypes => GroupBy(x => x.DT_TipoOperacion);
    public IReadOnlyList<DiotGroup> FiscalEffects => GroupBy(x => x.DA_EfectosFiscales);

    /// <summary>
    /// Blank keys fall into "Sin clasificar", and keys are merged ignoring case under the current
    /// culture. Groups are ordered by netted paid amount descending, then by name. The document
    /// count here does not filter blank UUIDs.
    /// </summary>
    private IReadOnlyList<DiotGroup> GroupBy(System.Func<DiotRow, string?> selector) => Rows
        .GroupBy(x => DiotCalculations.Value(selector(x)), System.StringComparer.CurrentCultureIgnoreCase)
        .Select(group => new DiotGroup(
            group.Key,
            group.Select(x => x.UUID).Distinct(System.StringComparer.OrdinalIgnoreCase).Count(),
            group.Select(DiotCalculations.ThirdPartyId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(System.StringComparer.OrdinalIgnoreCase).Count(),
            group.Sum(DiotCalculations.PaidActs)))
        .OrderByDescending(x => x.Amount)
        .ThenBy(x => x.Name)
        .ToArray();
}

public static class DiotCalculations
{
    /// <summary>
    /// Labels blank classification values as "Sin clasificar" and trims the rest.
    /// </summary>
    public static string Value(string? value) => string.IsNullOrWhiteSpace(value) ? "Sin clasificar" : value.Trim();

    /// <summary>
    /// Identifies the third party by RFC first, then by foreign fiscal id, then by issuer RFC,
    /// trimmed.
    /// </summary>
    public static string ThirdPartyId(DiotRow row) => (!string.IsNullOrWhiteSpace(row.DT_RFC) ? row.DT_RFC : !string.IsNullOrWhiteSpace(row.DT_IdFiscal) ? row.DT_IdFiscal : row.EmisorRFC).Trim();

    /// <summary>
    /// Nets each of the five paid-act bases against its returns, discounts and bonuses, then adds
    /// the results.
    /// </summary>
    public static decimal PaidActs(DiotRow row)
        => Net(row.VA_ActosPagadosFronteraNorte, row.VA_DevDescBonFronteraNorte)
         + Net(row.VA_ActosPagadosFronteraSur, row.VA_DevDescBonFronteraSur)
         + Net(row.VA_Base16, row.VA_DevDescBon16)
         + Net(row.VA_Import16, row.VA_DevDescBonImpor16)
         + Net(row.VA_ImporIntang16, row.VA_DevDescBonImporIntang16);

    public static decimal CreditableVat(DiotRow row)
        => row.SA_FronteraNorte8 + row.SA_FonteraSur8 + row.SA_IVA16 + row.SA_IVAImportTang16 + row.SA_IVAImportIntang16;

    /// <summary>
    /// Sums the twenty non-creditable VAT columns: proportion, unmet requirements, exempt and
    /// not-subject, for each of the five base groups.
    /// </summary>
    public static decimal NonCreditableVat(DiotRow row)
        => row.NA_ProporcionFronteraNorte + row.NA_NocumpleRequisitosFronteraNorte + row.NA_PorActExentasActFronteraNorte + row.NA_PorActNoObjetoFronteraNorte
         + row.NA_ProporcionFronteraSur + row.NA_NoCumpleRequisitosFronteraSur + row.NA_PorActExentasActFronteraSur + row.NA_PorActNoObjetoFronteraSur
         + row.NA_Proporción16 + row.NA_NoCumpleRequisitos16 + row.NA_PorActExentasActPag16 + row.NA_ActNoObjetoActPag16
         + row.NA_ProporciónActImportacionADUANATang16 + row.NA_NoCumpleRequisitosImportaciónADUANATang16 + row.NA_ActExentasImportaciónADUANATang16 + row.NA_ActNoObjetoImportacionADUANATangs16
         + row.NA_ProporcionActImportBienesIntang16 + row.NA_NoCumpleRequisitoActImportacionBienesIntang16 + row.NA_ActExentasActImportBienesIntang16 + row.NA_NoObjetoActImportBienesIntang16;

    /// <summary>
    /// Projects a DIOT row into the cancelled-CFDI viewer item. A row year or period of zero or
    /// less falls back to the selected filter. The status is "Con riesgo fiscal" whenever
    /// RiesgoFiscal is non-blank.
    /// </summary>
    public static oVisorCfdiCancelados Document(DiotRow row, int selectedYear, int selectedPeriod) => new()
    {
        UUID = row.UUID,
        RfcEmisor = row.EmisorRFC,
        NombreEmisor = row.EmisorNombre,
        Ejercicio = row.EjercicioCFDI > 0 ? row.EjercicioCFDI : selectedYear,
        Periodo = row.PeriodoCFDI > 0 ? row.PeriodoCFDI : selectedPeriod,
        Monto = PaidActs(row), EfectoComprobante = row.TipoDeComprobante,
        Estatus = string.IsNullOrWhiteSpace(row.RiesgoFiscal) ? "Vigente" : "Con riesgo fiscal", Tipo = "Recibidos"
    };

    /// <summary>
    /// Floors the amount at zero and always subtracts the absolute returns, so the result can be
    /// negative. For example, Net(1000, -50) = 950 and Net(-20, 10) = -10.
    /// </summary>
    private static decimal Net(decimal amount, decimal returns) => System.Math.Max(0m, amount) - System.Math.Abs(returns);
}

public sealed class DiotService(IDiotApiClient api, DesktopSession session)
{
    /// <summary>
    /// Merges every calendar year from 2025 to today with the years the API reports, keeping only
    /// 2025..today, distinct and newest first. For example, in 2027 with remote years 2024, 2026
    /// and 2030, the result is 2027, 2026, 2025.
    /// </summary>
    public async Task<IReadOnlyList<int>> LoadYearsAsync(CancellationToken ct)
    {
        var (rfc, revision) = Context();
        var response = await api.ParametersAsync(new CfdiStatusParametersRequest(session.DeviceId, rfc), ct);
        Verify(revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException("No se pudieron cargar los ejercicios disponibles para la DIOT.");

        var currentYear = System.DateTime.Today.Year;
        var calendarYears = currentYear >= 2025 ? Enumerable.Range(2025, currentYear - 2025 + 1) : System.Array.Empty<int>();
        var remoteYears = response.Dato?.lstEjercicioCFDI.Select(x => x.Ejercicio) ?? System.Array.Empty<int>();
        return calendarYears.Concat(remoteYears).Where(x => x >= 2025 && x <= currentYear).Distinct().OrderByDescending(x => x).ToArray();
    }

    public async Task<DiotResult> QueryAsync(DiotFilter filter, CancellationToken ct)
    {
        Validate(filter);
        var (rfc, revision) = Context();
        var response = await api.QueryAsync(new DiotRequest(session.DeviceId, rfc, filter.Year, filter.Period), ct);
        Verify(revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo consultar la información de la DIOT.");
        // A missing Dato yields an empty result rather than an error.
        return new DiotResult(filter.Year, filter.Period, response.Dato ?? []);
    }

    public async Task<DiotResult> GenerateAsync(DiotFilter filter, bool regenerate, CancellationToken ct)
    {
        Validate(filter);
        var (rfc, revision) = Context();
        // The regenerate flag travels as 1 or 0.
        var response = await api.GenerateAsync(new DiotGenerateRequest(session.DeviceId, rfc, filter.Year, filter.Period, regenerate ? 1 : 0), ct);
        Verify(revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException(regenerate ? "La API no pudo regenerar la DIOT." : "La API no pudo generar la DIOT.");
        return new DiotResult(filter.Year, filter.Period, response.Dato ?? []);
    }

    public async Task<string> UpdateAsync(DiotResult result, CancellationToken ct)
    {
        Validate(new DiotFilter(result.Year, result.Period));
        // Empty results are rejected before Context runs, so no API call is made.
        if (result.Rows.Count == 0) throw new WorkflowException("No existen renglones DIOT para guardar.");

        var (rfc, revision) = Context();
        var response = await api.UpdateAsync(new DiotUpdateRequest(session.DeviceId, rfc, result.Year, result.Period, result.Rows.ToList()), ct);
        Verify(revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException("La API no pudo guardar los cambios de la DIOT.");

        // Returns the server's message when it sends one, otherwise a default confirmation.
        return string.IsNullOrWhiteSpace(response.Mensaje) ? "Cambios de la DIOT guardados correctamente." : response.Mensaje;
    }

    private static void Validate(DiotFilter filter)
    {
        // Period 0 passes, as does any positive year. Only periods above 12 or below 0 and
        // non-positive years are rejected.
        if (filter.Year <= 0 || filter.Period is < 0 or > 12) throw new WorkflowException("Selecciona un ejercicio y período válidos.");
    }

    /// <summary>
    /// Checks access before the license, then requires a selected taxpayer. The revision it returns
    /// is compared later in Verify.
    /// </summary>
    private (string Rfc, long Revision) Context()
    {
        session.RequireAccess();
        LicenseAccessPolicy.RequireCloud(session, "DIOT");
        var rfc = session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente.");
        return (rfc, session.Revision);
    }

    private void Verify(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // A revision change means the selected taxpayer changed while awaiting, so the reply is
        // discarded as cancelled.
        if (revision != session.Revision) throw new System.OperationCanceledException("El contribuyente cambió durante la consulta DIOT.", ct);
    }
}
