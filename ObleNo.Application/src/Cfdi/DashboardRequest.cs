/*
 * Loads dashboard data for the session's selected taxpayer through an API client. ParametersAsync
 * returns the available exercise and period entries, and the caller passes that list back into
 * QueryAsync, which picks the entry for a year and sends the dashboard query. Both calls check the
 * cloud license and the taxpayer, record the session revision before the await, and call Verify
 * afterwards. A taxpayer switch during the call therefore surfaces as cancellation instead of
 * returning data for the wrong taxpayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalnoTia.Objetos.Dash;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

/// <summary>
/// Payload of the dashboard query. QueryAsync fills Mac with the session's DeviceId and regimen
/// with the trimmed regime prefix.
/// </summary>
public sealed record DashboardRequest(string Mac, string RfcContribuyente, string regimen, int Ejercicio, int Periodo);

public sealed class DashboardService
{
    private IDashboardApiClient api;
    private DesktopSession session;
    public DashboardService(IDashboardApiClient api, DesktopSession session)
    {
        this.api = api;
        this.session = session;
    }
    public async Task<IReadOnlyList<oDashP>> ParametersAsync(CancellationToken ct)
    {
        LicenseAccessPolicy.RequireCloud(session, "Dash");
        Taxpayer taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        long revision = session.Revision;
        ApiReply<lstVisorDashP> response = await api.ParametersAsync(new FiscalParametersRequest(session.DeviceId, taxpayer.Rfc), ct);
        Verify(revision, ct);
        if (response.Exito != APISTATUS.OK) throw new WorkflowException("No se pudieron cargar los ejercicios de Dash.");
        return response.Dato?.lstPeriodicidad ?? new List<oDashP>();
    }
    public async Task<lstVisorDashR> QueryAsync(int year, IReadOnlyList<oDashP> parameters, CancellationToken ct)
    {
        LicenseAccessPolicy.RequireCloud(session, "Dash");
        Taxpayer taxpayer = session.SelectedTaxpayer ?? throw new WorkflowException("Selecciona un contribuyente.");
        var selected = parameters.FirstOrDefault(x => x.Ejercicio == year);
        // A year with no parameter entry is still allowed when it is the current calendar year. In
        // that case the period on the request falls back to the current month.
        if (selected == null && year != DateTime.Now.Year) throw new WorkflowException("Selecciona un ejercicio disponible.");
        // Keeps only the text before the first '-', trimmed. For example, "601 - General" becomes
        // "601".
        string regimen = session.CopyTaxpayer(taxpayer.Id).Regimen.Split('-')[0].Trim();
        long revision = session.Revision;
        ApiReply<lstVisorDashR> response = await api.QueryAsync(new DashboardRequest(session.DeviceId, taxpayer.Rfc, regimen, year, selected?.Periodo ?? DateTime.Now.Month), ct);
        Verify(revision, ct);
        // The query fails if there is no data, if the reply carries any non-blank message, or if
        // the numeric status lies outside 0..1.
        if (response.Dato is null || !string.IsNullOrWhiteSpace(response.Mensaje) || response.Exito is < 0 or > 1)
            throw new WorkflowException("La API no pudo completar la consulta de Dash.");
        return response.Dato;
    }
    /// <summary>
    /// Runs after each await. It rethrows cancellation, rechecks access, and treats a changed
    /// session revision as cancellation.
    /// </summary>
    private void Verify(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision) throw new OperationCanceledException(ct);
    }
}
public sealed record DashboardMetric(string Label, decimal Value);
public sealed record DashboardSeries(string Label, IReadOnlyList<decimal> Values, string Kind = "line", string? Tone = null, bool Area = false);
