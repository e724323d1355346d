/*
 * Runs the retained-taxes query page: it loads the periods available for the selected taxpayer,
 * queries totals for the chosen filter, and opens one drawer at a time (integration by tax, local
 * taxes, IEPS, payroll or payment information) to show the rows behind a total. Every open method
 * calls CloseAll first, and each drawer's fields are reset by its matching Close method. Most
 * drawers filter rows already held in result. Concept views instead call the service with
 * result.Filter. Every service or export call takes its token from NewRequest, so starting a new
 * call cancels the previous one, and Cancel and Dispose stop the latest.
 */
using System.Reflection;
using System.Globalization;
using System.Threading;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.VisorCFDI;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace ObleNo.UI.Pages;

[Route("/impuestos/retenciones")]
public partial class RetainedTaxes : WorkflowComponent
{
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] GridReportService Reports { get; set; } = default!;
    [Inject] RetainedTaxesService Service { get; set; } = default!;
    [Inject] DesktopSession Session { get; set; } = default!;
    /// <summary>
    /// Starts with no years, so nothing can be queried until Load replaces it.
    /// </summary>
    RetainedTaxesOptions options = new([]);
    RetainedTaxesFilter filter = new(default, default);
    RetainedTaxesResult? result;
    RetainedTaxSelection? selection;
    RetainedTaxDetail? detail;
    IReadOnlyList<oVisorConceptosImpuestosR> concepts = [];
    IReadOnlyList<olstVisorSATIngresosRDetalle> incomeDetail = [];
    IReadOnlyList<olstVisorSATPagosRDetalle> paymentDetail = [];
    string? localDirection;
    bool? localConceptMode;
    IReadOnlyList<olstVisorSATIngresosRDetalle> localIncomeDetail = [];
    IReadOnlyList<oVisorConceptosImpuestosRLocales> localConcepts = [];
    /// <summary>
    /// Source for the call in flight. It is replaced on each NewRequest and linked to the component
    /// lifetime.
    /// </summary>
    CancellationTokenSource? request;
    string? iepsDirection;
    IvaIntegrationSource? iepsSource;
    IReadOnlyList<olstVisorSATIngresosRDetalle> iepsIncome = [];
    IReadOnlyList<olstVisorSATPagosRDetalle> iepsPayments = [];
    string? payrollDirection;
    IReadOnlyList<olstVisorSATNominas> payrollRows = [];
    string? paymentDirection;
    string? paymentComplement;
    string? paymentConcept;
    IReadOnlyList<olstVisorSATRetencionesRDetalle> paymentRows = [];
    IReadOnlyList<olstVisorSATRetencionesRDetalle> paymentComplementRows = [];
    IReadOnlyList<oVisorConceptosImpuestosR> paymentConceptRows = [];
    /// <summary>
    /// Totals read from the last result. With no query yet they are 0, which makes the open methods
    /// show the empty-amount notice instead of a drawer.
    /// </summary>
    decimal LocalIssued => result?.Value("Impuesto Local", "Emitidos") ?? 0;
    decimal LocalReceived => result?.Value("Impuesto Local", "Recibidos") ?? 0;
    decimal IepsIssued => result?.Value("Impuesto IEPS", "Emitidos") ?? 0;
    decimal IepsReceived => result?.Value("Impuesto IEPS", "Recibidos") ?? 0;
    /// <summary>
    /// Only rows whose regime matches this exact string are counted. Rows with any other spelling
    /// fall outside the payroll total.
    /// </summary>
    decimal PayrollIssued => result?.Rows.Where(x => x.TipoConsulta is "Emitidos" && x.RegimenFiscal is "Suledos y Salarios").Sum(x => x.Importe) ?? 0;
    decimal PayrollReceived => result?.Rows.Where(x => x.TipoConsulta is "Recibidos" && x.RegimenFiscal is "Suledos y Salarios").Sum(x => x.Importe) ?? 0;
    /// <summary>
    /// Payment totals add MontoTotRet over PaymentInformation, separately from the Rows-based
    /// totals above.
    /// </summary>
    decimal PaymentIssued => result?.PaymentInformation.Where(x => x.TipoConsulta is "Emitidos").Sum(x => x.MontoTotRet) ?? 0;
    decimal PaymentReceived => result?.PaymentInformation.Where(x => x.TipoConsulta is "Recibidos").Sum(x => x.MontoTotRet) ?? 0;

    protected override async Task OnInitializedAsync()
    {
        // With no taxpayer selected, options stay empty and no query can run.
        if (Session.SelectedTaxpayer is not null) await Load();
    }

    /// <summary>
    /// Cancels and disposes the previous source before creating the new one, so an older call still
    /// awaiting sees its token cancelled. Disposing the component's lifetime also cancels the new
    /// token.
    /// </summary>
    CancellationToken NewRequest()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    Task Load() => RunAsync(async () =>
    {
        CloseAll();
        result = null;
        // Resets the selectors to zero because the new options may not contain the previous
        // values.
        filter = new(0, 0);
        options = await Service.LoadAsync(NewRequest());
        if (options.Years.Count == 0) Notice = "No hay períodos de retenciones disponibles para este contribuyente.";
    });

    void ChangeFilter(RetainedTaxesFilter value)
    {
        // Changes are ignored while a call runs, so the filter the user sees keeps matching the
        // query in flight.
        if (!Busy) filter = value;
    }

    Task Consult() => RunAsync(async () =>
    {
        CloseAll();
        // Cleared before awaiting so old totals are not shown during the query, and none remain if
        // it fails.
        result = null;
        result = await Service.QueryAsync(filter, options, NewRequest());
    });

    void Cancel()
    {
        // Only cancels; the source is disposed by the next NewRequest or by Dispose.
        request?.Cancel();
        Notice = "Consulta cancelada.";
    }

    void ShowIntegration(RetainedTaxSelection value)
    {
        if (value.Amount == 0) { Notice = "No hay información que mostrar para este importe."; return; }
        // With no income or payment rows, the query returned no integration data to drill into.
        // result is assumed non-null because selections only come from shown totals.
        if (result!.Incomes.Count == 0 && result.Payments.Count == 0) { Notice = "Debes realizar una consulta con integración antes de abrir este importe."; return; }
        CloseAll();
        selection = value;
    }

    void CloseIntegration()
    {
        selection = null;
        CloseDetail();
    }

    void CloseDetail()
    {
        detail = null;
        concepts = [];
        incomeDetail = [];
        paymentDetail = [];
    }

    Task OpenDetail(RetainedTaxDetail value)
    {
        if (result is null) return Task.CompletedTask;
        CloseDetail();
        detail = value;
        // Concept details are fetched from the service; every other kind filters rows already in
        // result.
        if (value.Kind == IvaDetailKind.Concepts)
            return RunAsync(async () => concepts = await Service.ConceptsAsync(result.Filter, value, NewRequest()));
        // The field is read by name through Read, which yields 0 for a missing property or a null
        // value. So a name not found on the row type leaves the list empty.
        var property = value.Field.BaseProperty;
        if (value.Source == IvaIntegrationSource.Income)
            incomeDetail = result.Incomes.Where(x => x.TipoConsulta == value.Direction && Read(x, property) != 0).ToArray();
        else paymentDetail = result.Payments.Where(x => x.TipoConsulta == value.Direction && Read(x, property) != 0).ToArray();
        return Task.CompletedTask;
    }

    Task OpenLocalIntegration(string direction)
    {
        if (result is null || result.Value("Impuesto Local", direction) == 0) { Notice = "No hay información que mostrar para este importe."; return Task.CompletedTask; }
        CloseAll();
        localDirection = direction;
        // localConceptMode false shows the invoice integration and true the concept breakdown; null means
        // no local drawer is open.
        localConceptMode = false;
        // The local integration lists only income rows with a nonzero local retained total;
        // payments are not included.
        localIncomeDetail = result.Incomes.Where(x => x.TipoConsulta == direction && x.TotalImpuestosLocalesRetenidos != 0).ToArray();
        return Task.CompletedTask;
    }

    Task OpenLocalConcepts(string direction) => RunAsync(async () =>
    {
        // The check runs inside RunAsync, so the concept fetch is tracked as busy like other
        // service calls.
        if (result is null || result.Value("Impuesto Local", direction) == 0) { Notice = "No hay información que mostrar para este importe."; return; }
        CloseAll();
        localDirection = direction;
        localConceptMode = true;
        localConcepts = await Service.LocalConceptsAsync(result.Filter, direction, NewRequest());
    });

    void CloseLocal()
    {
        localDirection = null;
        CloseLocalMode();
    }

    /// <summary>
    /// Clears the mode and lists but keeps localDirection; CloseLocal clears both.
    /// </summary>
    void CloseLocalMode()
    {
        localConceptMode = null;
        localIncomeDetail = [];
        localConcepts = [];
    }

    /// <summary>
    /// Resets every drawer, so opening any drawer leaves only that one visible.
    /// </summary>
    void CloseAll()
    {
        CloseIntegration();
        CloseLocal();
        CloseIeps();
        ClosePayroll();
        ClosePaymentInformation();
    }

    Task OpenIeps(string direction)
    {
        // Income rows are kept by TotalRetencionesBaseIEPS, but payment rows by
        // TotalRetencionesIEPS.
        if ((direction == "Emitidos" ? IepsIssued : IepsReceived) == 0) { Notice = "No hay información que mostrar para este importe."; return Task.CompletedTask; }
        CloseAll();
        iepsDirection = direction;
        iepsIncome = result!.Incomes.Where(x => x.TipoConsulta == direction && x.TotalRetencionesBaseIEPS != 0).ToArray();
        iepsPayments = result.Payments.Where(x => x.TipoConsulta == direction && x.TotalRetencionesIEPS != 0).ToArray();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Picks which IEPS list the detail view shows; null hides it.
    /// </summary>
    void OpenIepsDetail(IvaIntegrationSource source) => iepsSource = source;
    void CloseIepsDetail() => iepsSource = null;
    /// <summary>
    /// Document helpers pass the open drawer's direction, or an empty string when none is set.
    /// </summary>
    oVisorCfdiCancelados IepsIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, iepsDirection ?? "");
    oVisorCfdiCancelados IepsPaymentDocument(olstVisorSATPagosRDetalle row) => PaymentService.Document(row, iepsDirection ?? "");
    void CloseIeps()
    {
        CloseIepsDetail();
        iepsDirection = null;
        iepsIncome = [];
        iepsPayments = [];
    }

    Task OpenPayroll(string direction)
    {
        if ((direction == "Emitidos" ? PayrollIssued : PayrollReceived) == 0) { Notice = "No hay información que mostrar para este importe."; return Task.CompletedTask; }
        CloseAll();
        payrollDirection = direction;
        // Payroll rows are taken by direction only, with no amount filter.
        payrollRows = result!.Payroll.Where(x => x.TipoConsulta == direction).ToArray();
        return Task.CompletedTask;
    }

    void ClosePayroll()
    {
        payrollDirection = null;
        payrollRows = [];
    }
    oVisorCfdiCancelados PayrollDocument(olstVisorSATNominas row) => FiscalViewerDetails.Document(row, payrollDirection ?? "");
    oVisorCfdiCancelados LocalIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, localDirection ?? "");
    oVisorCfdiCancelados RetainedIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, selection?.Direction ?? "");
    oVisorCfdiCancelados RetainedPaymentDocument(olstVisorSATPagosRDetalle row) => PaymentService.Document(row, selection?.Direction ?? "");
    /// <summary>
    /// Concept rows carry no full document, so one is built from UUID, direction and voucher type.
    /// </summary>
    oVisorCfdiCancelados RetainedConceptDocument(oVisorConceptosImpuestosR row) => new() { UUID = row.UUID, Tipo = selection?.Direction ?? "", EfectoComprobante = row.TipoDeComprobante };
    oVisorCfdiCancelados LocalConceptDocument(oVisorConceptosImpuestosRLocales row) => new() { UUID = row.UUID, Tipo = localDirection ?? "", EfectoComprobante = row.TipoDeComprobante };

    Task OpenPaymentInformation(string direction)
    {
        if ((direction == "Emitidos" ? PaymentIssued : PaymentReceived) == 0) { Notice = "No hay información que mostrar para este importe."; return Task.CompletedTask; }
        CloseAll();
        paymentDirection = direction;
        // The total counts MontoTotRet, but rows are kept by a nonzero MontoTotOperacion.
        paymentRows = result!.PaymentInformation.Where(x => x.TipoConsulta == direction && x.MontoTotOperacion != 0).ToArray();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does not call CloseAll: it narrows paymentRows inside the open payment drawer, and gives an
    /// empty list if that drawer is closed.
    /// </summary>
    Task OpenPaymentComplement(string complement)
    {
        paymentComplement = complement;
        paymentComplementRows = paymentRows.Where(x => x.Complemento == complement && x.MontoTotOperacion != 0).ToArray();
        return Task.CompletedTask;
    }

    /// <summary>
    /// An empty direction is passed if the payment drawer has been closed.
    /// </summary>
    Task OpenPaymentConcepts(string complement) => RunAsync(async () =>
    {
        paymentConcept = complement;
        // Uses result.Filter rather than the live filter, so this matches the queried year and
        // period even if the selectors changed since.
        paymentConceptRows = await Service.PaymentConceptsAsync(result!.Filter, paymentDirection ?? "", complement, NewRequest());
    });

    void ClosePaymentComplement()
    {
        paymentComplement = null;
        paymentComplementRows = [];
    }
    void ClosePaymentConcept()
    {
        paymentConcept = null;
        paymentConceptRows = [];
    }

    oVisorCfdiCancelados PaymentInformationDocument(olstVisorSATRetencionesRDetalle row) => new() { UUID = row.UUID, Tipo = paymentDirection ?? "" };
    oVisorCfdiCancelados PaymentConceptDocument(oVisorConceptosImpuestosR row) => new() { UUID = row.UUID, Tipo = paymentDirection ?? "", EfectoComprobante = row.TipoDeComprobante };

    /// <summary>
    /// Nested complement and concept views close before the parent rows are cleared.
    /// </summary>
    void ClosePaymentInformation()
    {
        ClosePaymentComplement();
        ClosePaymentConcept();
        paymentDirection = null;
        paymentRows = [];
    }
    Task ExportRetained(IvaIntegrationSource source) => RunAsync(async () =>
    {
        if (result is null || selection is null) throw new WorkflowException("Realiza una consulta primero.");
        // Pads the period to two digits: period 3 gives "03" and period 12 gives "12".
        var period = $"{result.Filter.Year}-{result.Filter.Period:00}";
        // Any tax other than "ISR" is read from the IVA total.
        var totalProperty = selection.Tax == "ISR" ? "TotalRetencionesISR" : "TotalRetencionesIVA";
        // Rows are filtered again from result instead of using the shown lists. Columns are all
        // public properties except Id.
        var path = source == IvaIntegrationSource.Income
            ? await Reports.ExportAsync(result.Incomes.Where(x => x.TipoConsulta == selection.Direction && Read(x, totalProperty) != 0).ToArray(), typeof(olstVisorSATIngresosRDetalle).GetProperties().Where(x => x.Name != "Id").Select(x => x.Name).ToArray(), $"Integración {selection.Tax} {selection.Direction} {period} Ingresos-Egresos", NewRequest())
            : await Reports.ExportAsync(result.Payments.Where(x => x.TipoConsulta == selection.Direction && Read(x, totalProperty) != 0).ToArray(), typeof(olstVisorSATPagosRDetalle).GetProperties().Where(x => x.Name != "Id").Select(x => x.Name).ToArray(), $"Integración {selection.Tax} {selection.Direction} {period} Pagos", NewRequest());
        // A null path means the save was cancelled, not that it failed.
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    Task ExportIepsRetained(IvaIntegrationSource source) => RunAsync(async () =>
    {
        if (result is null || iepsDirection is null) throw new WorkflowException("Realiza una consulta primero.");
        var period = $"{result.Filter.Year}-{result.Filter.Period:00}";
        // Exports the lists already filtered when the IEPS drawer opened.
        var path = source == IvaIntegrationSource.Income
            ? await Reports.ExportAsync(iepsIncome, typeof(olstVisorSATIngresosRDetalle).GetProperties().Where(x => x.Name != "Id").Select(x => x.Name).ToArray(), $"Integración IEPS {iepsDirection} {period} Ingresos-Egresos", NewRequest())
            : await Reports.ExportAsync(iepsPayments, typeof(olstVisorSATPagosRDetalle).GetProperties().Where(x => x.Name != "Id").Select(x => x.Name).ToArray(), $"Integración IEPS {iepsDirection} {period} Pagos", NewRequest());
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    Task Export() => RunAsync(async () =>
    {
        if (result is null) throw new WorkflowException("Realiza una consulta primero.");
        // Exports every row with all public properties of the row type as columns.
        var path = await Reports.ExportAsync(result.Rows, typeof(oVisorCfdiImpuestosR).GetProperties().Select(x => x.Name).ToArray(), $"Impuestos Retenidos {result.Filter.Year}-{result.Filter.Period:00}", NewRequest());
        Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
    });

    Task HandleKey(KeyboardEventArgs e)
    {
        // F12 runs the query, Alt+Numpad1 exports, and Escape navigates to the base path.
        if (e.Key == "F12") return Consult();
        if (e.AltKey && e.Code == "Numpad1") return Export();
        if (e.Key == "Escape") Navigation.NavigateTo("");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets the property by reflection. A missing property or a null value gives 0. The property
    /// must hold a decimal, since another type fails the cast.
    /// </summary>
    static decimal Read<T>(T row, string property) => ((decimal?)typeof(T).GetProperty(property)?.GetValue(row)).GetValueOrDefault();
    /// <summary>
    /// Uses the es-MX month names, so period 1 gives "enero". The period must be between 1 and 13.
    /// </summary>
    static string MonthName(int period) => CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(period);

    /// <summary>
    /// Cancels any call in flight before the base class disposes the lifetime source.
    /// </summary>
    public override void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }
}
