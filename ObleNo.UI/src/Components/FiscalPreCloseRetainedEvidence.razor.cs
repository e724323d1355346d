/*
 * Shows retained-tax totals for one fiscal year and period, and lets the user drill from each
 * total into drawers that list the supporting documents. OnParametersSetAsync first builds a
 * result from the Data parameter, then replaces it with a service query result. The render tree
 * reads that result for the KPIs, the ISR and IVA matrices, the local-tax matrix and the
 * supplementary panels. Each drill-down is a group of fields, a key plus filtered row lists, and a
 * drawer is drawn whenever its key is non-null. Each top-level opener calls CloseAll first, while
 * nested openers layer over their parent, and every asynchronous load takes its token from
 * NewRequest.
 */
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Collections.Generic;
using System.Linq;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.VisorCFDI;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace ObleNo.UI.Components;

/// <summary>
/// Error, Notice, Busy, RunAsync and Lifetime used below come from WorkflowComponent.
/// </summary>
public class FiscalPreCloseRetainedEvidence : WorkflowComponent
{
    /// <summary>
    /// Static preview template that renders FiscalConceptPreview for one concept row. It captures
    /// no instance state and is passed to both concept explorers as PreviewContent.
    /// </summary>
    private static readonly RenderFragment<oVisorConceptosImpuestosR> ConceptPreview = item => preview =>
    {
        preview.OpenComponent<FiscalConceptPreview<oVisorConceptosImpuestosR>>(0);
        preview.AddComponentParameter(1, "Item", item);
        preview.CloseComponent();
    };

    /// <summary>
    /// Assigned synchronously at the top of OnParametersSetAsync, before its first await, so the
    /// first render already has a value.
    /// </summary>
    private RetainedTaxesResult view = null!;
    /// <summary>
    /// Key of the ISR/IVA integration drawer; null means closed.
    /// </summary>
    private RetainedTaxSelection? selection;
    /// <summary>
    /// Nested drawer over the selection. Kind and Source pick which of concepts, incomeDetail or
    /// paymentDetail is shown.
    /// </summary>
    private RetainedTaxDetail? detail;
    private IReadOnlyList<oVisorConceptosImpuestosR> concepts = [];
    private IReadOnlyList<olstVisorSATIngresosRDetalle> incomeDetail = [];
    private IReadOnlyList<olstVisorSATPagosRDetalle> paymentDetail = [];
    /// <summary>
    /// Local-tax group: localMode null means closed, false shows localIncomeDetail and true shows
    /// localConcepts.
    /// </summary>
    private string? localDirection;
    private bool? localMode;
    private IReadOnlyList<olstVisorSATIngresosRDetalle> localIncomeDetail = [];
    private IReadOnlyList<oVisorConceptosImpuestosRLocales> localConcepts = [];
    /// <summary>
    /// IEPS group: iepsDirection opens the viewer, and iepsSource opens an explorer over iepsIncome
    /// or iepsPayments.
    /// </summary>
    private string? iepsDirection;
    private IReadOnlyList<olstVisorSATIngresosRDetalle> iepsIncome = [];
    private IReadOnlyList<olstVisorSATPagosRDetalle> iepsPayments = [];
    private IvaIntegrationSource? iepsSource;
    private string? payrollDirection;
    private IReadOnlyList<olstVisorSATNominas> payrollRows = [];
    /// <summary>
    /// Payment-information group: paymentDirection is the parent, and paymentComplement and
    /// paymentConcept are drawers opened from inside it.
    /// </summary>
    private string? paymentDirection;
    private IReadOnlyList<olstVisorSATRetencionesRDetalle> paymentRows = [];
    private string? paymentComplement;
    private IReadOnlyList<olstVisorSATRetencionesRDetalle> paymentComplementRows = [];
    private string? paymentConcept;
    private IReadOnlyList<oVisorConceptosImpuestosR> paymentConceptRows = [];
    /// <summary>
    /// Source behind the latest asynchronous load, linked to Lifetime.Token; replaced by each
    /// NewRequest call.
    /// </summary>
    private CancellationTokenSource? request;
    [Inject] private GridReportService Reports { get; set; } = null!;

    [Inject] private RetainedTaxesService Service { get; set; } = null!;

    [Parameter, EditorRequired] public FiscalPreCloseApiData? Data { get; set; }
    [Parameter] public int Year { get; set; }
    [Parameter] public int Period { get; set; }

    private decimal LocalIssued => view.Value("Impuesto Local", "Emitidos");
    private decimal LocalReceived => view.Value("Impuesto Local", "Recibidos");
    private decimal IepsIssued => view.Value("Impuesto IEPS", "Emitidos");
    private decimal IepsReceived => view.Value("Impuesto IEPS", "Recibidos");
    /// <summary>
    /// Payroll totals sum Importe over rows whose RegimenFiscal equals this literal exactly; any
    /// other regime text is left out of the sum.
    /// </summary>
    private decimal PayrollIssued => view.Rows.Where(x => x.TipoConsulta == "Emitidos" && x.RegimenFiscal == "Suledos y Salarios").Sum(x => x.Importe);
    private decimal PayrollReceived => view.Rows.Where(x => x.TipoConsulta == "Recibidos" && x.RegimenFiscal == "Suledos y Salarios").Sum(x => x.Importe);
    /// <summary>
    /// Totals sum MontoTotRet per direction, while OpenPaymentInformation lists only rows with a
    /// non-zero MontoTotOperacion, so a row with a zero operation amount counts here but is not
    /// listed.
    /// </summary>
    private decimal PaymentIssued => view.PaymentInformation.Where(x => x.TipoConsulta == "Emitidos").Sum(x => x.MontoTotRet);
    private decimal PaymentReceived => view.PaymentInformation.Where(x => x.TipoConsulta == "Recibidos").Sum(x => x.MontoTotRet);

    /// <summary>
    /// Sequence numbers are fixed literals per call site, and each drawer group uses its own range.
    /// RenderExplorer wraps every explorer in a region so its inner numbers 0–5 never collide.
    /// Output order: feedback, KPIs, the summary section, then the drawers in group order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(0);
        builder.AddComponentParameter(1, "Error", Error);
        builder.AddComponentParameter(2, "Notice", Notice);
        builder.AddComponentParameter(3, "Busy", Busy);
        builder.CloseComponent();

        builder.OpenComponent<DashboardKpis>(5);
        builder.AddComponentParameter(6, "Items", view.Kpis);
        builder.CloseComponent();

        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "tax-summary-grid");

        builder.OpenComponent<RetainedTaxMatrix>(10);
        builder.AddComponentParameter(11, "Result", view);
        builder.AddComponentParameter(12, "Tax", "ISR");
        builder.AddComponentParameter(13, "Fields", RetainedTaxFields.Isr);
        // Both matrices share ShowIntegration; the Tax carried on the selection tells the two
        // apart.
        builder.AddComponentParameter(14, "Selected", EventCallback.Factory.Create<RetainedTaxSelection>(this, ShowIntegration));
        builder.CloseComponent();

        builder.OpenComponent<RetainedTaxMatrix>(16);
        builder.AddComponentParameter(17, "Result", view);
        builder.AddComponentParameter(18, "Tax", "IVA");
        builder.AddComponentParameter(19, "Fields", RetainedTaxFields.Iva);
        builder.AddComponentParameter(20, "Selected", EventCallback.Factory.Create<RetainedTaxSelection>(this, ShowIntegration));
        builder.CloseComponent();

        builder.OpenComponent<RetainedLocalMatrix>(22);
        builder.AddComponentParameter(23, "Issued", LocalIssued);
        builder.AddComponentParameter(24, "Received", LocalReceived);
        builder.AddComponentParameter(25, "Busy", Busy);
        builder.AddComponentParameter(26, "Integration", EventCallback.Factory.Create<string>(this, OpenLocalIntegration));
        builder.AddComponentParameter(27, "Detail", EventCallback.Factory.Create<string>(this, OpenLocalConcepts));
        builder.CloseComponent();

        builder.OpenComponent<RetainedSupplementaryPanels>(29);
        builder.AddComponentParameter(30, "IepsIssued", IepsIssued);
        builder.AddComponentParameter(31, "IepsReceived", IepsReceived);
        builder.AddComponentParameter(32, "PayrollIssued", PayrollIssued);
        builder.AddComponentParameter(33, "PayrollReceived", PayrollReceived);
        builder.AddComponentParameter(34, "PaymentIssued", PaymentIssued);
        builder.AddComponentParameter(35, "PaymentReceived", PaymentReceived);
        builder.AddComponentParameter(36, "Ieps", EventCallback.Factory.Create<string>(this, OpenIeps));
        builder.AddComponentParameter(37, "Payroll", EventCallback.Factory.Create<string>(this, OpenPayroll));
        builder.AddComponentParameter(38, "PaymentInformation", EventCallback.Factory.Create<string>(this, OpenPaymentInformation));
        builder.CloseComponent();

        builder.CloseElement();

        // Copied to a local so the ChildContent lambda, which runs later, uses the selection as it
        // was at this render.
        var selected = selection;
        if (selected is not null)
        {
            builder.OpenComponent<IconDrawer>(39);
            // MonthName turns Period into the es-MX month name, so Period 3 prints the Spanish
            // name for March.
            builder.AddComponentParameter(40, "Title", $"Integración {selected.Tax} retenido · {selected.Direction} · {MonthName(Period)} {Year}");
            builder.AddComponentParameter(41, "Closed", EventCallback.Factory.Create(this, CloseIntegration));
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RetainedTaxViewer>(43);
                content.AddComponentParameter(44, "Tax", selected.Tax);
                content.AddComponentParameter(45, "Direction", selected.Direction);
                // Incomes and payments are refiltered from view by direction on every render
                // rather than stored.
                content.AddComponentParameter(46, "Incomes", view.Incomes.Where(x => x.TipoConsulta == selected.Direction).ToArray());
                content.AddComponentParameter(47, "Payments", view.Payments.Where(x => x.TipoConsulta == selected.Direction).ToArray());
                content.AddComponentParameter(48, "Fields", selected.Tax == "ISR" ? RetainedTaxFields.Isr : RetainedTaxFields.Iva);
                content.AddComponentParameter(49, "Busy", Busy);
                content.AddComponentParameter(50, "Detail", EventCallback.Factory.Create<RetainedTaxDetail>(this, OpenDetail));
                content.AddComponentParameter(51, "Export", EventCallback.Factory.Create<IvaIntegrationSource>(this, ExportRetained));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        var current = detail;
        if (current is not null)
        {
            // Example: a Concepts detail with an Income source for "Recibidos" gives "Conceptos ·
            // <field label> · Recibidos · Ingresos-Egresos".
            var title = $"{(current.Kind == IvaDetailKind.Concepts ? "Conceptos" : "Integración")} · {current.Field.Label} · {current.Direction} · {(current.Source == IvaIntegrationSource.Income ? "Ingresos-Egresos" : "Pagos")}";
            // Concepts win over Source, and only the concept explorer gets a preview.
            if (current.Kind == IvaDetailKind.Concepts)
                RenderExplorer(builder, 52, concepts, title, ConceptDocument, CloseDetail, ConceptPreview);
            else if (current.Source == IvaIntegrationSource.Income)
                RenderExplorer(builder, 60, incomeDetail, title, IncomeDocument, CloseDetail);
            else
                RenderExplorer(builder, 65, paymentDetail, title, PaymentDocument, CloseDetail);
        }

        // The pattern both checks that localMode is non-null and unpacks which mode is open.
        if (localMode is bool byConcept)
        {
            var title = (byConcept ? "Desglose por conceptos" : "Integración CFDI") + " · Impuestos locales retenidos · " + localDirection;
            if (byConcept)
                RenderExplorer(builder, 70, localConcepts, title, LocalConceptDocument, CloseLocal);
            else
                RenderExplorer(builder, 75, localIncomeDetail, title, LocalIncomeDocument, CloseLocal);
        }

        var ieps = iepsDirection;
        if (ieps is not null)
        {
            builder.OpenComponent<IconDrawer>(80);
            builder.AddComponentParameter(81, "Title", "Integración IEPS retenido · " + ieps);
            builder.AddComponentParameter(82, "Closed", EventCallback.Factory.Create(this, CloseIeps));
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RetainedIepsViewer>(84);
                content.AddComponentParameter(85, "Direction", ieps);
                content.AddComponentParameter(86, "Incomes", iepsIncome);
                content.AddComponentParameter(87, "Payments", iepsPayments);
                content.AddComponentParameter(88, "Busy", Busy);
                content.AddComponentParameter(89, "Detail", EventCallback.Factory.Create<IvaIntegrationSource>(this, OpenIepsDetail));
                content.AddComponentParameter(90, "Export", EventCallback.Factory.Create<IvaIntegrationSource>(this, ExportIeps));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The explorer depends only on iepsSource; CloseIeps clears it together with
        // iepsDirection, so both close together.
        if (iepsSource is IvaIntegrationSource source)
        {
            var title = "Integración · IEPS retenido · " + (source == IvaIntegrationSource.Income ? "Ingresos-Egresos" : "Pagos");
            if (source == IvaIntegrationSource.Income)
                RenderExplorer(builder, 91, iepsIncome, title, IepsIncomeDocument, CloseIepsDetail);
            else
                RenderExplorer(builder, 96, iepsPayments, title, IepsPaymentDocument, CloseIepsDetail);
        }

        var payroll = payrollDirection;
        if (payroll is not null)
            RenderExplorer(builder, 101, payrollRows, "Integración nómina retenida · " + payroll, PayrollDocument, ClosePayroll);

        var payment = paymentDirection;
        if (payment is not null)
        {
            builder.OpenComponent<IconDrawer>(106);
            builder.AddComponentParameter(107, "Title", "Integración retención e información de pagos · " + payment);
            builder.AddComponentParameter(108, "Closed", EventCallback.Factory.Create(this, ClosePaymentInformation));
            builder.AddAttribute(109, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<RetainedPaymentInformation>(110);
                content.AddComponentParameter(111, "Rows", paymentRows);
                // The child receives the literal "payment" as Direction; the chosen direction
                // reaches only the title and the concept query.
                content.AddComponentParameter(112, "Direction", "payment");
                content.AddComponentParameter(113, "Detail", EventCallback.Factory.Create<string>(this, OpenPaymentComplement));
                content.AddComponentParameter(114, "Concepts", EventCallback.Factory.Create<string>(this, OpenPaymentConcepts));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        var complement = paymentComplement;
        if (complement is not null)
            RenderExplorer(builder, 115, paymentComplementRows, "Información de pagos · " + complement, PaymentInformationDocument, ClosePaymentComplement);

        var concept = paymentConcept;
        // paymentDirection is still set here because this drawer is opened from inside the
        // payment-information drawer.
        if (concept is not null)
            RenderExplorer(builder, 120, paymentConceptRows, "Conceptos · " + concept + " · " + paymentDirection, PaymentConceptDocument, ClosePaymentConcept, ConceptPreview);
    }

    /// <summary>
    /// Shared explorer renderer. The region scopes the inner sequence numbers, so only the caller's
    /// sequence must be unique in the parent tree. The closed action is wrapped in an EventCallback
    /// bound to this component so it re-renders after closing. PreviewContent is added only when a
    /// preview is given.
    /// </summary>
    private void RenderExplorer<T>(RenderTreeBuilder builder,
        int sequence,
        IReadOnlyList<T> items,
        string title,
        Func<T, oVisorCfdiCancelados> document,
        Action closed,
        RenderFragment<T>? preview = null) where T : class
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<FiscalDocumentExplorerDrawer<T>>(0);
        builder.AddComponentParameter(1, "Items", items);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Document", document);
        builder.AddComponentParameter(4, "Closed", EventCallback.Factory.Create(this, closed));
        if (preview is not null)
            builder.AddAttribute(5, "PreviewContent", preview);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Two phases: first a result built from Data's lstAcumuladosRet and lstVisorSATIngresosRet for
    /// the immediate render, then the service result replaces it. Data must be non-null, or Data!
    /// throws. This runs on every parameter set, so a change of Year or Period reloads; open drawer
    /// fields are not reset here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        view = new RetainedTaxesResult(new()
        {
            lstAcumulados = Data!.lstAcumuladosRet,
            lstVisorSATIngresos = Data.lstVisorSATIngresosRet
        }, new RetainedTaxesFilter(
            Year,
            Period));

        // The options hold a single entry whose Ejercicio and Periodo equal the parameters.
        await RunAsync(async () => view = await Service.QueryAsync(new RetainedTaxesFilter(Year, Period), new RetainedTaxesOptions(
            [new()
            {
                Ejercicio = Year,
                Periodo = Period
            }]), NewRequest()));
    }
    /// <summary>
    /// Cancels and disposes the previous source before linking a new one to Lifetime.Token. Any
    /// older load therefore sees cancellation, and disposal of the component cancels the newest.
    /// All loads and exports share this one source, so starting one cancels any still pending.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }
    /// <summary>
    /// A zero-amount cell opens nothing. Otherwise every other drawer group closes before the new
    /// selection is set.
    /// </summary>
    private void ShowIntegration(RetainedTaxSelection value)
    {
        if (value.Amount == 0)
            return;
        CloseAll();
        selection = value;
    }
    /// <summary>
    /// Closing the integration drawer also closes its nested detail.
    /// </summary>
    private void CloseIntegration() { selection = null; CloseDetail(); }
    private void CloseDetail()
    {
        detail = null;
        concepts = [];
        incomeDetail = [];
        paymentDetail = [];
    }
    /// <summary>
    /// Concept details load from the service. Integration details filter the in-memory view rows by
    /// direction and keep rows whose field's BaseProperty, read by reflection, is non-zero.
    /// Example: a row holding 0 in that property is dropped. The synchronous paths return
    /// Task.CompletedTask so the callback type stays Task.
    /// </summary>
    private Task OpenDetail(RetainedTaxDetail value)
    {
        // Clearing first keeps the previous detail's rows from showing under the new title while
        // concepts load.
        CloseDetail();
        detail = value;
        if (value.Kind == IvaDetailKind.Concepts)
            return RunAsync(async () => concepts = await Service.ConceptsAsync(view.Filter, value, NewRequest()));
        if (value.Source == IvaIntegrationSource.Income)
            incomeDetail = view.Incomes.Where(x => x.TipoConsulta == value.Direction && Read(x, value.Field.BaseProperty) != 0).ToArray();
        else
            paymentDetail = view.Payments.Where(x => x.TipoConsulta == value.Direction && Read(x, value.Field.BaseProperty) != 0).ToArray();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Synchronous: keeps rows for the direction with a non-zero TotalImpuestosLocalesRetenidos.
    /// </summary>
    private Task OpenLocalIntegration(string direction)
    {
        CloseAll();
        localDirection = direction;
        localMode = false;
        localIncomeDetail = view.Incomes
            .Where(x => x.TipoConsulta == direction && x.TotalImpuestosLocalesRetenidos != 0)
            .ToArray();
        return Task.CompletedTask;
    }
    private Task OpenLocalConcepts(string direction)
    {
        // The drawer state is set inside RunAsync before the await, and the concept list is filled
        // when the service returns.
        return RunAsync(async () =>
        {
            CloseAll();
            localDirection = direction;
            localMode = true;
            localConcepts = await Service.LocalConceptsAsync(view.Filter, direction, NewRequest());
        });
    }
    private void CloseLocal()
    {
        localDirection = null;
        localMode = null;
        localIncomeDetail = [];
        localConcepts = [];
    }
    /// <summary>
    /// Incomes are filtered on TotalRetencionesBaseIEPS and payments on TotalRetencionesIEPS. These
    /// stored lists feed the viewer, both IEPS explorers and ExportIeps.
    /// </summary>
    private Task OpenIeps(string direction)
    {
        CloseAll();
        iepsDirection = direction;
        iepsIncome = view.Incomes
            .Where(x => x.TipoConsulta == direction && x.TotalRetencionesBaseIEPS != 0)
            .ToArray();
        iepsPayments = view.Payments
            .Where(x => x.TipoConsulta == direction && x.TotalRetencionesIEPS != 0)
            .ToArray();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Closes no sibling, so switching source just swaps the explorer over the same lists.
    /// </summary>
    private void OpenIepsDetail(IvaIntegrationSource source) =>
        iepsSource = source;
    private void CloseIepsDetail() => iepsSource = null;
    private void CloseIeps()
    {
        iepsSource = null;
        iepsDirection = null;
        iepsIncome = [];
        iepsPayments = [];
    }
    private Task OpenPayroll(string direction)
    {
        CloseAll();
        payrollDirection = direction;
        // Payroll keeps every row of the direction, with no amount filter.
        payrollRows = view.Payroll.Where(x => x.TipoConsulta == direction).ToArray();
        return Task.CompletedTask;
    }
    private void ClosePayroll()
    {
        payrollDirection = null;
        payrollRows = [];
    }
    private Task OpenPaymentInformation(string direction)
    {
        CloseAll();
        paymentDirection = direction;
        paymentRows = view.PaymentInformation
            .Where(x => x.TipoConsulta == direction && x.MontoTotOperacion != 0)
            .ToArray();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Filters the already-filtered paymentRows, so the complement inherits the parent's direction.
    /// There is no CloseAll, which keeps the parent drawer open.
    /// </summary>
    private Task OpenPaymentComplement(string complement)
    {
        paymentComplement = complement;
        paymentComplementRows = paymentRows
            .Where(x => x.Complemento == complement && x.MontoTotOperacion != 0)
            .ToArray();
        return Task.CompletedTask;
    }
    private Task OpenPaymentConcepts(string complement)
    {
        return RunAsync(async () =>
        {
            paymentConcept = complement;
            // The direction is taken from the open parent drawer, or an empty string if none is
            // open.
            paymentConceptRows = await Service.PaymentConceptsAsync(view.Filter,
                paymentDirection ?? "",
                complement,
                NewRequest());
        });
    }
    private void ClosePaymentComplement()
    {
        paymentComplement = null;
        paymentComplementRows = [];
    }
    private void ClosePaymentConcept()
    {
        paymentConcept = null;
        paymentConceptRows = [];
    }
    /// <summary>
    /// Nested drawers are cleared before the parent.
    /// </summary>
    private void ClosePaymentInformation()
    {
        ClosePaymentComplement();
        ClosePaymentConcept();
        paymentDirection = null;
        paymentRows = [];
    }
    /// <summary>
    /// Resets every drawer group; used before opening any top-level drawer.
    /// </summary>
    private void CloseAll()
    {
        CloseIntegration();
        CloseLocal();
        CloseIeps();
        ClosePayroll();
        ClosePaymentInformation();
    }
    /// <summary>
    /// Each document mapper tags a row with the direction of the drawer group that lists it, or an
    /// empty string once that group is closed.
    /// </summary>
    private oVisorCfdiCancelados IncomeDocument(olstVisorSATIngresosRDetalle row) =>
        IncomeService.Document(row, selection?.Direction ?? "");
    private oVisorCfdiCancelados PaymentDocument(olstVisorSATPagosRDetalle row) =>
        PaymentService.Document(row, selection?.Direction ?? "");
    /// <summary>
    /// Concept rows are mapped directly from UUID and TipoDeComprobante instead of through a
    /// service.
    /// </summary>
    private oVisorCfdiCancelados ConceptDocument(oVisorConceptosImpuestosR row) =>
        new()
        {
            UUID = row.UUID,
            Tipo = selection?.Direction ?? "",
            EfectoComprobante = row.TipoDeComprobante
        };
    private oVisorCfdiCancelados LocalIncomeDocument(olstVisorSATIngresosRDetalle row) =>
        IncomeService.Document(row, localDirection ?? "");
    private oVisorCfdiCancelados LocalConceptDocument(oVisorConceptosImpuestosRLocales row) =>
        new()
        {
            UUID = row.UUID,
            Tipo = localDirection ?? "",
            EfectoComprobante = row.TipoDeComprobante
        };
    private oVisorCfdiCancelados IepsIncomeDocument(olstVisorSATIngresosRDetalle row) =>
        IncomeService.Document(row, iepsDirection ?? "");
    private oVisorCfdiCancelados IepsPaymentDocument(olstVisorSATPagosRDetalle row) =>
        PaymentService.Document(row, iepsDirection ?? "");
    private oVisorCfdiCancelados PayrollDocument(olstVisorSATNominas row) =>
        FiscalViewerDetails.Document(row, payrollDirection ?? "");
    /// <summary>
    /// Payment-information rows carry only UUID and direction.
    /// </summary>
    private oVisorCfdiCancelados PaymentInformationDocument(olstVisorSATRetencionesRDetalle row) =>
        new()
        {
            UUID = row.UUID,
            Tipo = paymentDirection ?? ""
        };
    private oVisorCfdiCancelados PaymentConceptDocument(oVisorConceptosImpuestosR row) =>
        new()
        {
            UUID = row.UUID,
            Tipo = paymentDirection ?? "",
            EfectoComprobante = row.TipoDeComprobante
        };
    /// <summary>
    /// Exports every row of view for the selected direction, with no field filter, so it can hold
    /// more rows than the detail explorer lists. With no selection the tax label is "Retención".
    /// </summary>
    private Task ExportRetained(IvaIntegrationSource source) =>
        Export(source,
            selection?.Tax ?? "Retención",
            selection?.Direction ?? "",
            source == IvaIntegrationSource.Income
                ? view.Incomes.Where(x => x.TipoConsulta == selection?.Direction).Cast<object>().ToArray()
                : view.Payments.Where(x => x.TipoConsulta == selection?.Direction).Cast<object>().ToArray());

    /// <summary>
    /// Exports the stored IEPS lists, which already have their amount filters applied.
    /// </summary>
    private Task ExportIeps(IvaIntegrationSource source) =>
        Export(source,
            "IEPS",
            iepsDirection ?? "",
            source == IvaIntegrationSource.Income
                ? iepsIncome.Cast<object>().ToArray()
                : iepsPayments.Cast<object>().ToArray());

    /// <summary>
    /// Columns are the public property names of the first row's runtime type, minus "Id"; no rows
    /// means no columns. Period is padded to two digits, so 3 becomes "03". A null path from the
    /// report service is shown as a cancelled export.
    /// </summary>
    private Task Export(IvaIntegrationSource source,
        string tax,
        string direction,
        IReadOnlyList<object> rows) =>
        RunAsync(async () =>
        {
            string[] columns = rows.FirstOrDefault()?.GetType().GetProperties()
                .Where(x => x.Name != "Id").Select(x => x.Name).ToArray() ?? [];
            string? path = await Reports.ExportAsync(rows,
                columns,
                $"Integración {tax} {direction} {Year}-{Period:00}",
                NewRequest());
            Notice = path is null ? "Exportación cancelada." : "Reporte guardado en " + path;
        });
    /// <summary>
    /// Reflects over the static type T. A missing property yields null and then 0, so such rows are
    /// filtered out. A present property must hold a decimal, because unboxing any other type
    /// throws.
    /// </summary>
    private static decimal Read<T>(T row, string property) =>
        (decimal?)typeof(T).GetProperty(property)?.GetValue(row) ?? 0;
    /// <summary>
    /// GetMonthName accepts 1 to 13 and throws outside that range.
    /// </summary>
    private static string MonthName(int month) =>
        System.Globalization.CultureInfo.GetCultureInfo("es-MX")
            .DateTimeFormat.GetMonthName(month);
    /// <summary>
    /// Cancels and disposes the last request source before the base class disposes.
    /// </summary>
    public override void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }
}
