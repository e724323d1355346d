/*
 * Runs a page that queries transferred taxes for the selected taxpayer and lets the user drill
 * into the amounts. Load fills the period options, and Consult passes the filter and those options
 * to the service to get the result that every later step reads. ShowIntegration opens an IVA, IEPS
 * or local panel from that result. Each panel has its own detail, document lookups and exports.
 * Every service call takes its token from NewRequest, so starting a call cancels the one before
 * it.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Application.Access;
using ObleNo.UI.Components;
using CalnoTia.VisorCFDI;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorSAT;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages; [Route("/impuestos/traslados")]
public partial class TransferredTaxes : WorkflowComponent
{
    /// <summary>
    /// Starts empty so the page can render before Load. An empty Years list is what triggers the
    /// no-periods notice.
    /// </summary>
    private TransferredTaxesOptions options = new([]);
    private TransferredTaxesFilter filter = new(0, 0);
    /// <summary>
    /// Null means no query has finished. The openers and exports check this before they read it.
    /// </summary>
    private TransferredTaxesResult? result;
    /// <summary>
    /// ShowIntegration clears all three panels before it opens one, so it leaves at most one panel
    /// set.
    /// </summary>
    private TransferredIvaPresentation? ivaPresentation;
    private IvaDetailRequest? ivaDetail;
    private IReadOnlyList<oVisorConceptosImpuestosT> ivaConcepts = [];
    private IReadOnlyList<olstVisorSATIngresosRDetalle> ivaIncomeDetail = [];
    private IReadOnlyList<olstVisorSATPagosRDetalle> ivaPaymentDetail = [];
    private TransferredIepsPresentation? iepsPresentation;
    private IepsDetailRequest? iepsDetail;
    private IReadOnlyList<oVisorConceptosImpuestosT> iepsConcepts = [];
    private IReadOnlyList<olstVisorSATIngresosRDetalle> iepsIncomeDetail = [];
    private IReadOnlyList<olstVisorSATPagosRDetalle> iepsPaymentDetail = [];
    private string? localDirection;
    /// <summary>
    /// Null when no local panel is open, false for integration rows in localIncomeDetail, and true
    /// for service concepts in localConcepts.
    /// </summary>
    private bool? localConceptMode;
    private IReadOnlyList<olstVisorSATIngresosRDetalle> localIncomeDetail = [];
    private IReadOnlyList<oVisorConceptosImpuestosTLocales> localConcepts = [];
    /// <summary>
    /// Holds the token source for the latest service call. NewRequest replaces it, and Cancel and
    /// Dispose act on it.
    /// </summary>
    private CancellationTokenSource? request;

    protected override async Task OnInitializedAsync()
    {
        // With no taxpayer selected, nothing is loaded and options keeps its empty initial value.
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    /// <summary>
    /// Cancels and disposes the previous source before it makes a new one, so only the newest call
    /// keeps a live token. Linking to Lifetime.Token means cancelling that token also cancels the
    /// current call.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Cancel(); request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// Clears every panel, the result and the filter before awaiting, so nothing from an earlier
    /// query stays visible while the new options arrive.
    /// </summary>
    private Task Load() => RunAsync(async () =>
    {
        CloseIva();
        CloseIeps();
        CloseLocal();
        result = null;
        filter = new(0, 0);
        options = await Service.LoadAsync(NewRequest());
        if (options.Years.Count == 0) Notice = "No hay períodos de impuestos trasladados disponibles para este contribuyente.";
    });

    private void ChangeFilter(TransferredTaxesFilter value)
    {
        // Changes are dropped while Busy is true, so the filter that was in effect is kept.
        if (!Busy) filter = value;
    }

    private Task Consult() => RunAsync(async () =>
    {
        CloseIva();
        CloseIeps();
        CloseLocal();
        // Cleared before the await, so the old table disappears. If QueryAsync throws, result
        // stays null.
        result = null;
        result = await Service.QueryAsync(filter, options, NewRequest());
    });

    private void Cancel()
    {
        // Only cancels; the source is disposed later by NewRequest or Dispose.
        request?.Cancel();
        Notice = "Consulta cancelada.";
    }

    private void ShowIntegration(TransferredTaxSelection value)
    {
        // A zero amount has nothing to integrate, so no panel is opened.
        if (value.Amount == 0m)
        {
            Notice = "No hay información que mostrar para este importe.";
            return;
        }
        // A panel needs income or payment rows in the result. When both lists are empty the user
        // is told to run the query with integration.
        if (result!.Incomes.Count == 0 && result.Payments.Count == 0)
        {
            Notice = "Debes realizar una consulta con integración antes de abrir este importe.";
            return;
        }
        CloseIva();
        CloseIeps();
        CloseLocal();
        // "IVA" and "IEPS" must match exactly. Any tax containing "Local", in any case, only sets
        // localDirection. Any other tax leaves every panel closed.
        if (value.Tax == "IVA")
            ivaPresentation = new TransferredIvaPresentation(result!, value.Direction);
        else if (value.Tax == "IEPS")
            iepsPresentation = new TransferredIepsPresentation(result!, value.Direction);
        else if (value.Tax.Contains("Local", StringComparison.OrdinalIgnoreCase))
            localDirection = value.Direction;
    }

    /// <summary>
    /// CloseIvaDetail clears only the drill-down and keeps the panel. CloseIva clears both.
    /// </summary>
    private void CloseIva() { CloseIvaDetail(); ivaPresentation = null; }
    private void CloseIvaDetail()
    {
        ivaDetail = null;
        ivaConcepts = [];
        ivaIncomeDetail = [];
        ivaPaymentDetail = [];
    }

    /// <summary>
    /// Integration requests filter rows already held by the presentation and finish at once. Every
    /// other kind fetches concepts from the service inside RunAsync.
    /// </summary>
    private Task OpenIvaDetail(IvaDetailRequest detail)
    {
        if (ivaPresentation is null || result is null) return Task.CompletedTask;
        CloseIvaDetail();
        ivaDetail = detail;
        if (detail.Kind == IvaDetailKind.Integration)
        {
            if (detail.Source == IvaIntegrationSource.Income)
                ivaIncomeDetail = ivaPresentation.IncomeDetail(detail.Field);
            else
                ivaPaymentDetail = ivaPresentation.PaymentDetail(detail.Field);
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            // Uses result.Filter, the filter the shown result was queried with, so edits made to
            // the filter after the query don't change the detail.
            ivaConcepts = await Service.IvaFieldConceptsAsync(result.Filter, ivaPresentation.Direction, detail, NewRequest());
        });
    }
    /// <summary>
    /// An empty direction is passed when no IVA panel is open.
    /// </summary>
    private oVisorCfdiCancelados? IvaIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, ivaPresentation?.Direction ?? string.Empty);
    private oVisorCfdiCancelados? IvaPaymentDocument(olstVisorSATPagosRDetalle row) => PaymentService.Document(row, ivaPresentation?.Direction ?? string.Empty);
    private oVisorCfdiCancelados? IvaConceptDocument(oVisorConceptosImpuestosT row) => FiscalViewerDetails.Document(row, ivaPresentation?.Direction ?? string.Empty);

    /// <summary>
    /// Columns are the row type's public property names, found by reflection, minus Id. Period is
    /// padded to two digits, so period 3 gives "03" in the report name.
    /// </summary>
    private Task ExportIva(IvaIntegrationSource source) => RunAsync(async () =>
    {
        if (ivaPresentation is null || result is null) throw new Application.Access.WorkflowException("Realiza una consulta primero.");
        var path = source == IvaIntegrationSource.Income
            ? await Reports.ExportAsync(ivaPresentation.IncomeRows, typeof(olstVisorSATIngresosRDetalle).GetProperties().Where(x => x.Name != nameof(olstVisorSATIngresosRDetalle.Id)).Select(x => x.Name).ToArray(),
                $"Integración IVA {ivaPresentation.Direction} {result.Filter.Year}-{result.Filter.Period:00} Ingresos-Egresos", NewRequest())
            : await Reports.ExportAsync(ivaPresentation.PaymentRows, typeof(olstVisorSATPagosRDetalle).GetProperties().Where(x => x.Name != nameof(olstVisorSATPagosRDetalle.Id)).Select(x => x.Name).ToArray(),
                $"Integración IVA {ivaPresentation.Direction} {result.Filter.Year}-{result.Filter.Period:00} Pagos", NewRequest());
        // A null path is treated as the user cancelling the save.
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    private void CloseIeps() { CloseIepsDetail(); iepsPresentation = null; }
    private void CloseIepsDetail()
    {
        iepsDetail = null;
        iepsConcepts = [];
        iepsIncomeDetail = [];
        iepsPaymentDetail = [];
    }

    /// <summary>
    /// Works like OpenIvaDetail and reuses the IVA enums for kind and source.
    /// </summary>
    private Task OpenIepsDetail(IepsDetailRequest detail)
    {
        if (iepsPresentation is null || result is null) return Task.CompletedTask;
        CloseIepsDetail();
        iepsDetail = detail;
        if (detail.Kind == IvaDetailKind.Integration)
        {
            if (detail.Source == IvaIntegrationSource.Income)
                iepsIncomeDetail = iepsPresentation.IncomeDetail(detail.Field);
            else
                iepsPaymentDetail = iepsPresentation.PaymentDetail(detail.Field);
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            iepsConcepts = await Service.IepsFieldConceptsAsync(result.Filter, iepsPresentation.Direction, detail, NewRequest());
        });
    }
    private oVisorCfdiCancelados? IepsIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, iepsPresentation?.Direction ?? string.Empty);
    private oVisorCfdiCancelados? IepsPaymentDocument(olstVisorSATPagosRDetalle row) => PaymentService.Document(row, iepsPresentation?.Direction ?? string.Empty);
    private oVisorCfdiCancelados? IepsConceptDocument(oVisorConceptosImpuestosT row) => FiscalViewerDetails.Document(row, iepsPresentation?.Direction ?? string.Empty);

    /// <summary>
    /// Unlike ExportIva, this keeps only rows whose IEPS base is nonzero.
    /// </summary>
    private Task ExportIeps(IvaIntegrationSource source) => RunAsync(async () =>
    {
        if (iepsPresentation is null || result is null) throw new Application.Access.WorkflowException("Realiza una consulta primero.");
        var path = source == IvaIntegrationSource.Income
            ? await Reports.ExportAsync(iepsPresentation.IncomeRows.Where(x => x.TotalTrasladosBaseIEPS != 0m).ToArray(), typeof(olstVisorSATIngresosRDetalle).GetProperties().Where(x => x.Name != nameof(olstVisorSATIngresosRDetalle.Id)).Select(x => x.Name).ToArray(),
                $"Integración IEPS {iepsPresentation.Direction} {result.Filter.Year}-{result.Filter.Period:00} Ingresos-Egresos", NewRequest())
            : await Reports.ExportAsync(iepsPresentation.PaymentRows.Where(x => x.TotalTrasladosBaseIEPS != 0m).ToArray(), typeof(olstVisorSATPagosRDetalle).GetProperties().Where(x => x.Name != nameof(olstVisorSATPagosRDetalle.Id)).Select(x => x.Name).ToArray(),
                $"Integración IEPS {iepsPresentation.Direction} {result.Filter.Year}-{result.Filter.Period:00} Pagos", NewRequest());
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    /// <summary>
    /// Resetting localConceptMode to null marks the local panel as closed.
    /// </summary>
    private void CloseLocal()
    {
        localDirection = null;
        localConceptMode = null;
        localIncomeDetail = [];
        localConcepts = [];
    }

    /// <summary>
    /// Builds the local rows in memory from result.Incomes, keeping only that direction with
    /// nonzero local taxes. No service call is made.
    /// </summary>
    private Task OpenLocalIntegration(string direction)
    {
        if (result is null) return Task.CompletedTask;
        CloseLocal();
        localDirection = direction;
        localConceptMode = false;
        localIncomeDetail = result.Incomes.Where(x => x.TipoConsulta == direction && x.TotalImpuestosLocalesTrasladados != 0m).ToArray();
        return Task.CompletedTask;
    }

    private Task OpenLocalIntegrationDetail(string direction) => RunAsync(async () =>
    {
        // Returns quietly without a result, where the exports throw instead.
        if (result is null) return;
        CloseLocal();
        localDirection = direction;
        localConceptMode = true;
        localConcepts = await Service.LocalConceptsAsync(result.Filter, direction, NewRequest());
    });
    private oVisorCfdiCancelados? LocalIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, localDirection ?? string.Empty);
    private oVisorCfdiCancelados? LocalConceptDocument(oVisorConceptosImpuestosTLocales row) => FiscalViewerDetails.Document(row, localDirection ?? string.Empty);

    /// <summary>
    /// Exports every property of the summary row type by name. Unlike the integration exports, no
    /// Id column is removed.
    /// </summary>
    private Task Export() => RunAsync(async () =>
    {
        if (result is null) throw new Application.Access.WorkflowException("Realiza una consulta primero.");
        var path = await Reports.ExportAsync(result.Rows, typeof(oVisorCfdiImpuestosT).GetProperties().Select(x => x.Name).ToArray(),
            $"Impuestos Trasladados {result.Filter.Year}-{result.Filter.Period:00}", NewRequest());
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    private Task HandleKey(KeyboardEventArgs e)
    {
        // F12 runs Consult, Alt with Numpad1 runs Export, and Escape navigates to the empty
        // relative path.
        if (e.Key == "F12") return Consult();
        if (e.AltKey && e.Code == "Numpad1") return Export();
        if (e.Key == "Escape") Navigation.NavigateTo(""); return Task.CompletedTask;
    }

    /// <summary>
    /// Period is a month number in the es-MX calendar, so 3 gives "marzo". The .NET call accepts
    /// only 1 to 13.
    /// </summary>
    private static string MonthName(int period) => System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(period);
    /// <summary>
    /// Cancels and disposes any pending request before the base component is disposed.
    /// </summary>
    public override void Dispose()
    {
        request?.Cancel(); request?.Dispose();
        base.Dispose();
    }
}
