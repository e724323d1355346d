/*
 * Shows a pre-close view of transferred taxes built from the API data passed in, with drawers that
 * drill into the IVA, IEPS and local tax integrations. OnParametersSet rebuilds the view model
 * from Data's transferred lists and the Year/Period filter. The summary component's callbacks set
 * the presentation, detail and local fields, and BuildRenderTree reads those fields to decide
 * which drawers appear. Detail requests either take rows already held by the presentation,
 * synchronously, or fetch concepts through the service inside RunAsync. Each fetch or export takes
 * its token from NewRequest, so a newer request cancels the older one. Closing a level also clears
 * its detail lists, so stale rows cannot reappear the next time that drawer opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorSAT;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;

public class FiscalPreCloseTransferredEvidence : WorkflowComponent
{
    [Inject] private GridReportService Reports { get; set; } = default!;
    [Inject] private TransferredTaxesService Service { get; set; } = default!;
    [Parameter, EditorRequired] public FiscalPreCloseApiData Data { get; set; } = default!;
    [Parameter] public int Year { get; set; }
    [Parameter] public int Period { get; set; }
    /// <summary>
    /// Assigned in OnParametersSet, which the framework runs before the first render, so
    /// BuildRenderTree can dereference it without a null check.
    /// </summary>
    private TransferredTaxesResult view = default!;
    /// <summary>
    /// A non-null presentation opens the IVA integration drawer; ivaDetail opens a second explorer
    /// drawer whose rows come from one of the three IVA lists below.
    /// </summary>
    private TransferredIvaPresentation? ivaPresentation;
    private IvaDetailRequest? ivaDetail;
    private IReadOnlyList<oVisorConceptosImpuestosT> ivaConcepts = Array.Empty<oVisorConceptosImpuestosT>();
    private IReadOnlyList<olstVisorSATIngresosRDetalle> ivaIncomeDetail = Array.Empty<olstVisorSATIngresosRDetalle>();
    private IReadOnlyList<olstVisorSATPagosRDetalle> ivaPaymentDetail = Array.Empty<olstVisorSATPagosRDetalle>();
    private TransferredIepsPresentation? iepsPresentation;
    private IepsDetailRequest? iepsDetail;
    private IReadOnlyList<oVisorConceptosImpuestosT> iepsConcepts = Array.Empty<oVisorConceptosImpuestosT>();
    private IReadOnlyList<olstVisorSATIngresosRDetalle> iepsIncomeDetail = Array.Empty<olstVisorSATIngresosRDetalle>();
    private IReadOnlyList<olstVisorSATPagosRDetalle> iepsPaymentDetail = Array.Empty<olstVisorSATPagosRDetalle>();
    /// <summary>
    /// localMode has three states: null means no local drawer, false means the income-row explorer,
    /// and true means the concept explorer. localDirection supplies both the title and the
    /// direction used to build documents.
    /// </summary>
    private string? localDirection;
    private bool? localMode;
    private IReadOnlyList<olstVisorSATIngresosRDetalle> localIncomeDetail = Array.Empty<olstVisorSATIngresosRDetalle>();
    private IReadOnlyList<oVisorConceptosImpuestosTLocales> localConcepts = Array.Empty<oVisorConceptosImpuestosTLocales>();
    /// <summary>
    /// Holds the source for the latest async fetch or export. It is linked to Lifetime.Token, so
    /// tearing down the component also cancels whatever is in flight.
    /// </summary>
    private CancellationTokenSource? request;

    /// <summary>
    /// A curried fragment shared by the IVA and IEPS concept explorers. Its sequence numbers are
    /// local to this fragment, so they do not clash with the builder's numbers.
    /// </summary>
    private static readonly RenderFragment<oVisorConceptosImpuestosT> ConceptPreview = item => preview =>
    {
        preview.OpenComponent<FiscalConceptPreview<oVisorConceptosImpuestosT>>(0);
        preview.AddComponentParameter(1, "Item", item);
        preview.CloseComponent();
    };

    /// <summary>
    /// Sequence numbers are fixed per call site. Each Explorer call reserves a block of ten
    /// starting at its base (30, 40, …, 110) because Explorer uses base through base+5. New drawers
    /// need an unused block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(0);
        builder.AddComponentParameter(1, "Error", Error);
        builder.AddComponentParameter(2, "Notice", Notice);
        builder.AddComponentParameter(3, "Busy", Busy);
        builder.CloseComponent();
        builder.OpenComponent<DashboardKpis>(4);
        builder.AddComponentParameter(5, "Items", view.Kpis);
        builder.CloseComponent();
        builder.OpenComponent<TransferredTaxesSummary>(6);
        builder.AddComponentParameter(7, "Result", view);
        builder.AddComponentParameter(8, "Busy", Busy);
        builder.AddComponentParameter(9, "Selected", EventCallback.Factory.Create<TransferredTaxSelection>(this, ShowIntegration));
        builder.AddComponentParameter(10, "LocalIntegration", EventCallback.Factory.Create<string>(this, OpenLocalIntegration));
        builder.AddComponentParameter(11, "LocalIntegrationDetail", EventCallback.Factory.Create<string>(this, OpenLocalIntegrationDetail));
        builder.CloseComponent();

        if (ivaPresentation is not null)
        {
            builder.OpenComponent<IconDrawer>(12);
            // Direction "Emitidos" gives "Trasladado" and any other value gives "Acreditable".
            // MonthName turns Period 3 into "marzo", so a title reads like "Integración IVA
            // Trasladado · marzo {Year}".
            builder.AddComponentParameter(13, "Title", $"Integración IVA {(ivaPresentation.Direction == "Emitidos" ? "Trasladado" : "Acreditable")} · {MonthName(Period)} {Year}");
            builder.AddComponentParameter(14, "Closed", EventCallback.Factory.Create(this, CloseIva));
            // The fragment reads ivaPresentation when it renders, not when it is built; the outer
            // null check ensures it is set at that point.
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TransferredIvaViewer>(16);
                content.AddComponentParameter(17, "Presentation", ivaPresentation);
                content.AddComponentParameter(18, "Busy", Busy);
                content.AddComponentParameter(19, "Detail", EventCallback.Factory.Create<IvaDetailRequest>(this, OpenIvaDetail));
                content.AddComponentParameter(20, "Export", EventCallback.Factory.Create<IvaIntegrationSource>(this, ExportIva));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        if (ivaDetail is { } iva)
        {
            // For a Concepts request on a field labelled "X", the title is "Conceptos · X"; any
            // other kind gives "Integración · X". Only the concept explorer receives the preview
            // fragment.
            var title = (iva.Kind == IvaDetailKind.Concepts ? "Conceptos" : "Integración") + " · " + iva.Field.Label;
            if (iva.Kind == IvaDetailKind.Concepts) Explorer(builder, 30, ivaConcepts, title, IvaConceptDocument, CloseIvaDetail, ConceptPreview);
            else if (iva.Source == IvaIntegrationSource.Income) Explorer(builder, 40, ivaIncomeDetail, title, IvaIncomeDocument, CloseIvaDetail);
            else Explorer(builder, 50, ivaPaymentDetail, title, IvaPaymentDocument, CloseIvaDetail);
        }

        if (iepsPresentation is not null)
        {
            builder.OpenComponent<IconDrawer>(60);
            builder.AddComponentParameter(61, "Title", $"Integración IEPS {(iepsPresentation.Direction == "Emitidos" ? "Trasladado" : "Acreditable")} · {MonthName(Period)} {Year}");
            builder.AddComponentParameter(62, "Closed", EventCallback.Factory.Create(this, CloseIeps));
            builder.AddAttribute(63, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TransferredIepsViewer>(64);
                content.AddComponentParameter(65, "Presentation", iepsPresentation);
                content.AddComponentParameter(66, "Busy", Busy);
                content.AddComponentParameter(67, "Detail", EventCallback.Factory.Create<IepsDetailRequest>(this, OpenIepsDetail));
                content.AddComponentParameter(68, "Export", EventCallback.Factory.Create<IvaIntegrationSource>(this, ExportIeps));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        if (iepsDetail is { } ieps)
        {
            var title = (ieps.Kind == IvaDetailKind.Concepts ? "Conceptos" : "Integración") + " · " + ieps.Field.Label;
            if (ieps.Kind == IvaDetailKind.Concepts) Explorer(builder, 70, iepsConcepts, title, IepsConceptDocument, CloseIepsDetail, ConceptPreview);
            else if (ieps.Source == IvaIntegrationSource.Income) Explorer(builder, 80, iepsIncomeDetail, title, IepsIncomeDocument, CloseIepsDetail);
            else Explorer(builder, 90, iepsPaymentDetail, title, IepsPaymentDocument, CloseIepsDetail);
        }

        // With detailed true the title is "Integración detalle · Impuestos locales trasladados ·
        // {direction}", and the drawer shows fetched concepts. With false it shows the income rows
        // filtered in OpenLocalIntegration.
        if (localMode is bool detailed)
        {
            var title = (detailed ? "Integración detalle" : "Integración") + " · Impuestos locales trasladados · " + localDirection;
            if (detailed) Explorer(builder, 100, localConcepts, title, LocalConceptDocument, CloseLocal);
            else Explorer(builder, 110, localIncomeDetail, title, LocalIncomeDocument, CloseLocal);
        }
    }

    /// <summary>
    /// Wraps FiscalDocumentExplorerDrawer for any row type. The document delegate maps a row to the
    /// viewer's document model. The closed Action becomes an EventCallback, so closing triggers a
    /// re-render. The preview attribute is added only when one is given; skipping base+5 is allowed
    /// because sequence numbers only need to stay constant per site.
    /// </summary>
    private void Explorer<T>(RenderTreeBuilder builder, int sequence, IReadOnlyList<T> items, string title, Func<T, oVisorCfdiCancelados> document, Action closed, RenderFragment<T>? preview = null)
    {
        builder.OpenComponent<FiscalDocumentExplorerDrawer<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Items", items);
        builder.AddComponentParameter(sequence + 2, "Title", title);
        builder.AddComponentParameter(sequence + 3, "Document", document);
        builder.AddComponentParameter(sequence + 4, "Closed", EventCallback.Factory.Create(this, closed));
        if (preview is not null) builder.AddAttribute(sequence + 5, "PreviewContent", preview);
        builder.CloseComponent();
    }

    /// <summary>
    /// Rebuilt on every parameter change from the three transferred lists of Data plus a filter
    /// from Year and Period. The presentation and detail fields are not reset here.
    /// </summary>
    protected override void OnParametersSet()
        => view = new(new lstVisorCfdiImpuestosT { lstAcumulados = Data.lstAcumuladosTras, lstVisorSATIngresos = Data.lstVisorSATIngresosTras, lstVisorSATPagos = Data.lstVisorSATPagosTras }, new(Year, Period));

    /// <summary>
    /// Cancels and disposes the previous source before creating a new one, so at most one fetch or
    /// export holds a live token. For example, starting an export cancels a concept load that is
    /// still running.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// A zero-amount selection is ignored and leaves the current drawers open. Otherwise every
    /// drawer is closed first, so only one integration shows. A Tax other than "IVA" or "IEPS" just
    /// closes everything.
    /// </summary>
    private void ShowIntegration(TransferredTaxSelection selection)
    {
        if (selection.Amount == 0) return;
        CloseAll();
        if (selection.Tax == "IVA") ivaPresentation = new(view, selection.Direction);
        else if (selection.Tax == "IEPS") iepsPresentation = new(view, selection.Direction);
    }
    private void CloseAll() { CloseIva(); CloseIeps(); CloseLocal(); }
    /// <summary>
    /// The detail is closed before the presentation, so its drawer and lists are cleared along with
    /// it.
    /// </summary>
    private void CloseIva() { CloseIvaDetail(); ivaPresentation = null; }
    private void CloseIvaDetail()
    {
        ivaDetail = null;
        ivaConcepts = Array.Empty<oVisorConceptosImpuestosT>();
        ivaIncomeDetail = Array.Empty<olstVisorSATIngresosRDetalle>();
        ivaPaymentDetail = Array.Empty<olstVisorSATPagosRDetalle>();
    }
    /// <summary>
    /// Ignored when no IVA presentation is open. ivaDetail is set before any data arrives, so a
    /// concepts drawer opens empty and fills when the fetch completes. Integration rows come
    /// synchronously from the presentation for the requested field and source.
    /// </summary>
    private Task OpenIvaDetail(IvaDetailRequest detail)
    {
        if (ivaPresentation is null) return Task.CompletedTask;
        CloseIvaDetail(); ivaDetail = detail;
        if (detail.Kind == IvaDetailKind.Integration)
        {
            if (detail.Source == IvaIntegrationSource.Income) ivaIncomeDetail = ivaPresentation.IncomeDetail(detail.Field);
            else ivaPaymentDetail = ivaPresentation.PaymentDetail(detail.Field);
            return Task.CompletedTask;
        }
        // The fetch uses the view's filter and the presentation's direction, and assigns
        // ivaConcepts only if the awaited call returns.
        return RunAsync(async () => ivaConcepts = await Service.IvaFieldConceptsAsync(view.Filter, ivaPresentation.Direction, detail, NewRequest()));
    }
    private void CloseIeps() { CloseIepsDetail(); iepsPresentation = null; }
    private void CloseIepsDetail()
    {
        iepsDetail = null;
        iepsConcepts = Array.Empty<oVisorConceptosImpuestosT>();
        iepsIncomeDetail = Array.Empty<olstVisorSATIngresosRDetalle>();
        iepsPaymentDetail = Array.Empty<olstVisorSATPagosRDetalle>();
    }
    /// <summary>
    /// Mirrors OpenIvaDetail for IEPS, using the IEPS presentation, lists and service call.
    /// </summary>
    private Task OpenIepsDetail(IepsDetailRequest detail)
    {
        if (iepsPresentation is null) return Task.CompletedTask;
        CloseIepsDetail(); iepsDetail = detail;
        if (detail.Kind == IvaDetailKind.Integration)
        {
            if (detail.Source == IvaIntegrationSource.Income) iepsIncomeDetail = iepsPresentation.IncomeDetail(detail.Field);
            else iepsPaymentDetail = iepsPresentation.PaymentDetail(detail.Field);
            return Task.CompletedTask;
        }
        return RunAsync(async () => iepsConcepts = await Service.IepsFieldConceptsAsync(view.Filter, iepsPresentation.Direction, detail, NewRequest()));
    }
    /// <summary>
    /// Leaves the IVA and IEPS drawers open. It keeps only incomes whose TipoConsulta equals the
    /// direction and whose local transferred tax total is nonzero; ToArray snapshots the result.
    /// </summary>
    private Task OpenLocalIntegration(string direction)
    {
        CloseLocal();
        localDirection = direction;
        localMode = false;
        localIncomeDetail = view.Incomes.Where(x => x.TipoConsulta == direction && x.TotalImpuestosLocalesTrasladados != 0).ToArray();
        return Task.CompletedTask;
    }
    /// <summary>
    /// CloseLocal runs inside RunAsync before the await, so the concept drawer opens with an empty
    /// list until LocalConceptsAsync returns.
    /// </summary>
    private Task OpenLocalIntegrationDetail(string direction) => RunAsync(async () =>
    {
        CloseLocal();
        localDirection = direction;
        localMode = true;
        localConcepts = await Service.LocalConceptsAsync(view.Filter, direction, NewRequest());
    });
    private void CloseLocal()
    {
        localDirection = null;
        localMode = null;
        localIncomeDetail = Array.Empty<olstVisorSATIngresosRDetalle>();
        localConcepts = Array.Empty<oVisorConceptosImpuestosTLocales>();
    }
    /// <summary>
    /// Each mapper reads the direction from the drawer currently open and falls back to an empty
    /// string if that drawer has been closed.
    /// </summary>
    private oVisorCfdiCancelados IvaIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, ivaPresentation?.Direction ?? "");
    private oVisorCfdiCancelados IvaPaymentDocument(olstVisorSATPagosRDetalle row) => PaymentService.Document(row, ivaPresentation?.Direction ?? "");
    private oVisorCfdiCancelados IvaConceptDocument(oVisorConceptosImpuestosT row) => FiscalViewerDetails.Document(row, ivaPresentation?.Direction ?? "");
    private oVisorCfdiCancelados IepsIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, iepsPresentation?.Direction ?? "");
    private oVisorCfdiCancelados IepsPaymentDocument(olstVisorSATPagosRDetalle row) => PaymentService.Document(row, iepsPresentation?.Direction ?? "");
    private oVisorCfdiCancelados IepsConceptDocument(oVisorConceptosImpuestosT row) => FiscalViewerDetails.Document(row, iepsPresentation?.Direction ?? "");
    private oVisorCfdiCancelados LocalIncomeDocument(olstVisorSATIngresosRDetalle row) => IncomeService.Document(row, localDirection ?? "");
    private oVisorCfdiCancelados LocalConceptDocument(oVisorConceptosImpuestosTLocales row) => FiscalViewerDetails.Document(row, localDirection ?? "");
    /// <summary>
    /// Picks income or payment rows by source and boxes them to object. If no presentation is open,
    /// the export receives an empty array.
    /// </summary>
    private Task ExportIva(IvaIntegrationSource source) => Export(source, "IVA", ivaPresentation?.Direction ?? "", source == IvaIntegrationSource.Income ? ivaPresentation?.IncomeRows.Cast<object>().ToArray() ?? Array.Empty<object>() : ivaPresentation?.PaymentRows.Cast<object>().ToArray() ?? Array.Empty<object>());
    private Task ExportIeps(IvaIntegrationSource source) => Export(source, "IEPS", iepsPresentation?.Direction ?? "", source == IvaIntegrationSource.Income ? iepsPresentation?.IncomeRows.Cast<object>().ToArray() ?? Array.Empty<object>() : iepsPresentation?.PaymentRows.Cast<object>().ToArray() ?? Array.Empty<object>());
    private Task Export(IvaIntegrationSource source, string tax, string direction, IReadOnlyList<object> rows) => RunAsync(async () =>
    {
        // Columns are the public property names of the first row's runtime type, minus "Id"; with
        // no rows no columns are passed. With tax "IVA", direction "Emitidos", Period 3 and source
        // Income, the name is "Integración IVA Emitidos {Year}-03 Ingresos-Egresos".
        var file = await Reports.ExportAsync(rows, rows.FirstOrDefault()?.GetType().GetProperties().Where(x => x.Name != "Id").Select(x => x.Name).ToArray() ?? Array.Empty<string>(), $"Integración {tax} {direction} {Year}-{Period:00} {(source == IvaIntegrationSource.Income ? "Ingresos-Egresos" : "Pagos")}", NewRequest());
        // A null file is reported as a cancelled export; otherwise the notice shows the saved
        // path.
        Notice = file is null ? "Exportación cancelada." : $"Reporte guardado en {file}";
    });
    /// <summary>
    /// Uses es-MX month names. GetMonthName accepts 1–13 and throws outside that range, so Period
    /// must be a valid month before a drawer renders.
    /// </summary>
    private static string MonthName(int month) => System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);
    public override void Dispose()
    {
        // Cancels any outstanding request before the base disposal.
        request?.Cancel(); request?.Dispose(); base.Dispose();
    }
}
