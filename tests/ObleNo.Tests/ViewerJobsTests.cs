/*
 * Runs the viewer services end to end. The constructor builds a container from
 * StandInFixture.Register and signs its DesktopSession in with the fixture's defaults, and each
 * test resolves one service with Get. Tests usually load the service's years, periods or
 * directions first and pass that options object back into the query. Expected figures are exact
 * amounts from the fixture's data set, and some recur across tests: Uuid(12) is the EFOS
 * supplier's invoice, the cash invoice and the March pre-close evidence. Most tests end by passing
 * a year, month, period or direction outside the loaded options and expecting WorkflowException.
 */
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;

namespace ObleNo.Tests;

/// <summary>
/// The viewer jobs through the services their pages call, joined as App.xaml.cs
/// joins them, against the vendor API stand-in and its data set (taxpayer AAA010101AAA, Cloud).
/// </summary>
[Collection("StandIn")]
public sealed class ViewerJobsTests : IDisposable
{
    /// <summary>
    /// Unique per test instance; handed to Register and Dialogs as their working folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "obleno-viewers-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Built once per test instance in the constructor; owns every service Get resolves, and
    /// Dispose releases them.
    /// </summary>
    private readonly ServiceProvider provider;
    private static readonly CancellationToken None = CancellationToken.None;

    public ViewerJobsTests(StandInFixture standIn)
    {
        // Reading App first runs the fixture's getter before the container is built.
        _ = standIn.App;
        provider = StandInFixture.Build(StandInFixture.Register(root, new Dialogs(root)));
        // Every test runs with the session already signed in with the fixture's defaults.
        StandInFixture.SignIn(provider.GetRequiredService<DesktopSession>());
    }

    public void Dispose() => provider.Dispose();

    private T Get<T>() where T : notnull => provider.GetRequiredService<T>();

    /// <summary>
    /// Builds the data set's UUIDs from a two-digit number: Uuid(3) gives
    /// CFD10003-4E00-4000-8000-000000000003.
    /// </summary>
    private static string Uuid(int n) => $"CFD100{n:00}-4E00-4000-8000-0000000000{n:00}";

    /// <summary>
    /// Single throws when no KPI, or more than one, carries the label, so a renamed or duplicated
    /// KPI fails the test.
    /// </summary>
    private static decimal Kpi(IEnumerable<DashboardKpi> kpis, string label) => kpis.Single(x => x.Label == label).Value;

    [Fact]
    public async Task Dashboard_shows_income_status_and_efos_of_the_year()
    {
        var dash = Get<DashboardService>();
        var years = await dash.ParametersAsync(None);
        // Parameters come as year and period pairs; QueryAsync is given the whole list back.
        Assert.Equal([(2024, 6), (2025, 2)], years.Select(x => (x.Ejercicio, x.Periodo)));

        var data = await dash.QueryAsync(2024, years, None);

        // Issued invoices less the credit note, the cancelled one left out: 9000 + 20000 + 5000 + 4000.
        Assert.Equal(38000m, DashboardProjection.Income(data.ingresosGastos, "SubTotal").Single(x => x.Label == "Ingresos").Value);
        var status = DashboardProjection.StatusKpis(data.estatus);
        Assert.Equal(9m, Kpi(status, "Emitidos vigentes"));
        Assert.Equal(1m, Kpi(status, "Emitidos cancelados"));
        var efos = DashboardProjection.EfosKpis(data.efos);
        Assert.Equal(1m, Kpi(efos, "EFOS · Proveedores"));
        Assert.Equal(9280m, Kpi(efos, "Monto · Proveedores"));
        // 2023 is not in the parameters list, so the query throws instead of returning empty data.
        await Assert.ThrowsAsync<WorkflowException>(() => dash.QueryAsync(2023, years, None));
    }

    [Fact]
    public async Task Diot_query_shows_the_generated_suppliers_of_the_month()
    {
        // The expected year count is the current year minus 2024, so the list runs from the
        // current year down to 2025.
        var diot = Get<DiotService>();
        // 2024 has CFDI but the DIOT list starts in 2025.
        Assert.Equal(Enumerable.Range(2025, DateTime.Today.Year - 2024).Reverse(), await diot.LoadYearsAsync(None));
        var february = new DiotFilter(2025, 2);
        // regenerate: true builds February's DIOT rows before they are queried.
        await diot.GenerateAsync(february, regenerate: true, None);

        var row = Assert.Single((await diot.QueryAsync(february, None)).Rows);

        Assert.Equal((Uuid(16), "PEPJ800101AB1", 6000m, 640m), (row.UUID, row.DT_RFC, row.VA_Base16, row.DA_IVARetenido));
        // Month 13 is out of range and throws.
        await Assert.ThrowsAsync<WorkflowException>(() => diot.QueryAsync(new DiotFilter(2025, 13), None));
    }

    [Fact]
    public async Task Income_shows_month_totals_of_the_taxpayer()
    {
        var income = Get<IncomeService>();
        var options = await income.LoadAsync(None);
        Assert.Equal([2024, 2025], options.Years("Emitidos"));

        var months = (await income.QueryAsync(new IncomeFilter("Emitidos", 2024), options, None)).Months;

        // Index 0 is January; May's total of 0 sits beside one cancelled invoice in months[4].
        Assert.Equal([11600m, 23200m, 5000m, 4640m, 0m], months.Take(5).Select(x => x.Summary.Total));
        Assert.Equal(2, months[3].Summary.Vigentes);
        Assert.Equal(1, months[4].Summary.Cancelados);
        // The third argument narrows received invoices to one issuer RFC; February's 2066.67
        // retained is the same sum as the 1000 ISR plus 1066.67 IVA in the withheld taxes test.
        var received = await income.QueryAsync(new IncomeFilter("Recibidos", 2024, "PEPJ800101AB1"), options, None);
        Assert.Equal(2066.67m, received.Months[1].Retained);
        Assert.Equal(9533.33m, Kpi(IncomeResult.Kpis(received.Months), "Total del ejercicio"));
        await Assert.ThrowsAsync<WorkflowException>(() => income.QueryAsync(new IncomeFilter("Emitidos", 2023), options, None));
    }

    [Fact]
    public async Task Expense_shows_the_credit_notes_of_the_month()
    {
        var expense = Get<ExpenseService>();
        var options = await expense.LoadAsync(None);

        var result = await expense.QueryAsync(new ExpenseFilter("Emitidos", 2024), options, None);

        // The only issued expense row for 2024 is the credit note; its January total of 1160 is
        // 1000 plus the 160 transferred.
        Assert.Equal(Uuid(2), Assert.Single(result.Rows).UUID);
        Assert.Equal(1160m, result.Months[0].Summary.Total);
        Assert.Equal(160m, result.Months[0].Transferred);
    }

    [Fact]
    public async Task Payment_shows_what_each_month_paid()
    {
        var payment = Get<PaymentService>();
        var options = await payment.LoadAsync(None);

        var result = await payment.QueryAsync(new PaymentFilter("Emitidos", 2024), options, None);

        // Details takes a month number, 3 for March, while Months is zero-based, so months[2] is
        // March too.
        Assert.Equal(Uuid(3), Assert.Single(result.Details(3)).IdDocumento);
        var march = result.Months[2];
        // 10000 before taxes plus 1600 transferred makes the 11600 paid.
        Assert.Equal((11600m, 10000m, 1600m), (march.Summary.TotalPagado, march.Summary.ImpPagadoSinImpuestos, march.Transferred));
        Assert.Equal(11600m, Kpi(PaymentResult.Kpis(result.Months), "Total pagado"));
    }

    [Fact]
    public async Task Payroll_shows_perceptions_deductions_and_isr_by_month()
    {
        var payroll = Get<PayrollService>();
        var options = await payroll.LoadAsync(None);

        var result = await payroll.QueryAsync(new PayrollFilter("Emitidos", 2024), options, None);

        var january = result.Months[0];
        // January has one receipt; the Recibos KPI counts both receipts of the year.
        Assert.Equal((1, 15000m, 400m, 1800m), (january.Receipts, january.Perceptions, january.Deductions, january.Isr));
        Assert.Equal(2m, Kpi(result.Kpis, "Recibos"));
        await Assert.ThrowsAsync<WorkflowException>(() => payroll.QueryAsync(new PayrollFilter("Recibidos", 2024), options, None));
    }

    [Fact]
    public async Task Duplicates_groups_the_two_invoices_with_one_folio()
    {
        var viewer = Get<FiscalViewerService>();
        Assert.Equal([(2024, 4)], (await viewer.DuplicateParametersAsync(None)).Select(x => (x.Ejercicio, x.Periodo)));

        // Called with year 2024 and period 0; year 0 with period 4 throws below.
        var data = await viewer.DuplicatesAsync(2024, 0, None);

        var group = Assert.Single(data.lstVisorDuplicadosAcum);
        Assert.Equal((2, 4640m), (group.NFacturas, group.Total));
        Assert.Equal([Uuid(6), Uuid(7)], FiscalViewerDetails.Duplicates(data, "Emitidos", "I").Select(x => x.UUID).Order());
        await Assert.ThrowsAsync<WorkflowException>(() => viewer.DuplicatesAsync(0, 4, None));
    }

    [Fact]
    public async Task Status_lists_the_cancelled_cfdi_with_its_process()
    {
        var status = Get<CfdiStatusService>();
        Assert.Equal([2024, 2025], await status.LoadYearsAsync(None));

        // Only 2024's single cancelled CFDI matches, and its process label also appears in
        // Processes.
        var result = await status.QueryAsync(new StatusFilter(2024, "Cancelados"), None);

        var row = Assert.Single(result.Rows);
        Assert.Equal((Uuid(8), 3480m, "Cancelado sin aceptación"), (row.UUID, row.Monto, row.EstatusProcesoCancelacion));
        Assert.Contains("Cancelado sin aceptación", result.Processes);
        // 2025 also lists the invoice the SAT knows whose XML is still pending.
        Assert.Equal(4, (await status.QueryAsync(new StatusFilter(2025), None)).Rows.Count);
        await Assert.ThrowsAsync<WorkflowException>(() => status.QueryAsync(new StatusFilter(2024, "Todos"), None));
    }

    [Fact]
    public async Task Efos_shows_the_supplier_on_the_definitive_list()
    {
        var viewer = Get<FiscalViewerService>();
        Assert.Equal([(2024, 3, "Recibidos")], (await viewer.EfosParametersAsync(None)).Select(x => (x.Ejercicio, x.Periodo, x.Tipo)));

        var data = await viewer.EfosAsync("Recibidos", 2024, 0, None);

        // daily: true with the definitive list finds the supplier's 9280 invoice, the same amount
        // as the dashboard's supplier EFOS KPI; daily: false with the presumed list finds nothing.
        var row = Assert.Single(FiscalViewerDetails.Efos(data, daily: true, "Efos Definitivos"));
        Assert.Equal((Uuid(12), "EFO050505EF1", 9280m), (row.UUID, row.RfcEmisor, row.Monto));
        Assert.Empty(FiscalViewerDetails.Efos(data, daily: false, "Efos Presuntos"));
        await Assert.ThrowsAsync<WorkflowException>(() => viewer.EfosAsync("Recibidos", 0, 5, None));
    }

    [Fact]
    public async Task Related_documents_link_the_credit_note_to_its_invoice()
    {
        var related = Get<RelatedDocumentsService>();
        var options = await related.LoadAsync(None);
        Assert.Equal(["Emitidos"], options.Directions);

        var rows = await related.QueryAsync(new RelatedDocumentsFilter("Emitidos", 2024), options, None);

        // Exactly one row has a non-empty UUIDRelacion: the credit note Uuid(2), linked by type 01
        // to invoice Uuid(1).
        var row = Assert.Single(rows, x => x.UUIDRelacion != "");
        Assert.Equal((Uuid(2), "01", Uuid(1), "Sí"), (row.UUID, row.TipoRelacion, row.UUIDRelacion, row.UuidEnRelacion));
        // The map's origin is the invoice's own row.
        var chain = Assert.Single(RelatedDocumentChainProjector.Build(rows));
        // HasOriginData being true and the 11600 origin total show the chain found the invoice's
        // own row.
        Assert.Equal((Uuid(1), true, 11600m), (chain.Key, chain.HasOriginData, chain.Origin.Total));
        // A third filter argument of 7 makes the query throw.
        await Assert.ThrowsAsync<WorkflowException>(() => related.QueryAsync(new RelatedDocumentsFilter("Emitidos", 2024, 7), options, None));
    }

    [Fact]
    public async Task Ppd_integration_sets_the_payment_against_its_invoice()
    {
        var ppd = Get<PpdService>();
        var options = await ppd.LoadAsync(None);

        var result = await ppd.QueryAsync(new PpdFilter("Emitidos", 2024), options, None);

        Assert.Equal(11600m, Assert.Single(result.Balances).Total);
        var february = result.Months[1].Amounts;
        // In February's amounts, entry 0 holds the one 23200 invoice and entry 2 the -11600.
        Assert.Equal((1, 23200m), (february[0].Count, february[0].Total));
        Assert.Equal(-11600m, february[2].Total);
        // With arguments 2, 2024 and 3, PaymentDetails returns only the payment Uuid(4).
        Assert.Equal(Uuid(4), Assert.Single(result.PaymentDetails(2, 2024, 3)).UUID);
    }

    [Fact]
    public async Task Ppd_document_chain_follows_the_invoice_to_its_payment()
    {
        var ppd = Get<PpdService>();
        var result = await ppd.QueryAsync(new PpdFilter("Emitidos", 2024), await ppd.LoadAsync(None), None);

        var chain = Assert.Single(PpdDocumentChainProjector.Build(result.Rows));

        Assert.Equal((Uuid(3), "A 2"), (chain.RootUuid, chain.DisplayName));
        // The balance is the invoice total less the payment: 23200 − 11600 = 11600.
        Assert.Equal((23200m, 11600m, 11600m), (chain.InvoiceTotal, chain.PaymentTotal, chain.Balance));
        // Half of the invoice is still unpaid, so the chain is out of the ±1 tolerance.
        Assert.True(chain.HasIncident);
        // Lowercase partial text "bbb020202" still finds the chain of BBB020202BBB; empty text
        // with Conciliados finds nothing because the chain has an incident.
        Assert.Single(PpdDocumentChainProjector.Filter([chain], new PpdChainFilter("bbb020202", "Incidencias")));
        Assert.Empty(PpdDocumentChainProjector.Filter([chain], new PpdChainFilter("", "Conciliados")));
    }

    [Fact]
    public async Task Nonconforming_flags_the_cash_invoice_over_2000()
    {
        var service = Get<NonconformingService>();
        var options = await service.LoadAsync(None);
        Assert.Equal(["Recibidos"], options.Directions);

        var rows = await service.QueryAsync(new NonconformingFilter("Recibidos", 2024), options, None);

        var row = Assert.Single(rows);
        // Uuid(12) is also the invoice of the EFOS supplier in the EFOS test.
        Assert.Equal((Uuid(12), "Ingreso con forma pago 01-Efectivo es mayor a $2000.00"), (row.UUID, row.Categoria));
        // Emitidos is not among the loaded Directions, so the query throws.
        await Assert.ThrowsAsync<WorkflowException>(() => service.QueryAsync(new NonconformingFilter("Emitidos", 2024), options, None));
    }

    [Fact]
    public async Task Transferred_taxes_net_the_credit_note_and_follow_the_payment()
    {
        var service = Get<TransferredTaxesService>();
        var options = await service.LoadAsync(None);
        // Periods(2024) lists months 1 to 6; month 7 throws at the end.
        Assert.Equal([1, 2, 3, 4, 5, 6], options.Periods(2024));

        var january = new TransferredTaxesFilter(2024, 1);
        // The same 1440 is the sum of January's IVA 16 concepts checked below.
        Assert.Equal(1440m, Kpi((await service.QueryAsync(january, options, None)).Kpis, "IVA emitido"));
        // The PPD invoice's IVA counts in March, when its payment came.
        var march = await service.QueryAsync(new TransferredTaxesFilter(2024, 3), options, None);
        Assert.Equal((1600m, 1280m), (march.Amount("IVA", "Impuesto", "Emitidos"), march.Amount("IVA", "Impuesto", "Recibidos")));
        // The IVA matrix's rate rows, beside the totals above.
        decimal Issued(string concept) => march.Rows.Where(x => x.TipoConsulta == "Emitidos" && x.Concepto == concept).Sum(x => x.Importe);
        // The 1600 tax is 16% of the 10000 base; the 5000 at 0% adds no tax.
        Assert.Equal((5000m, 10000m, 1600m), (Issued("Base IVA 0%"), Issued("Base IVA 16%"), Issued("Impuesto IVA 16%")));
        // Picks the IVA 16 field by property name; Single throws if the list lacks it or repeats
        // it.
        var iva16 = IvaIntegrationFields.All.Single(x => x.Property == "TotalTrasladosImpuestoIVA16");
        var concepts = await service.IvaFieldConceptsAsync(january, "Emitidos", new IvaDetailRequest(IvaIntegrationSource.Income, IvaDetailKind.Concepts, iva16), None);
        Assert.Equal(1440m, concepts.Sum(x => x.ImporteTrasladado));
        await Assert.ThrowsAsync<WorkflowException>(() => service.QueryAsync(new TransferredTaxesFilter(2024, 7), options, None));
    }

    [Fact]
    public async Task Withheld_taxes_show_the_fee_withholdings_and_payroll_isr()
    {
        var service = Get<RetainedTaxesService>();
        var options = await service.LoadAsync(None);
        // Only months 1 and 2 of 2024 have withholdings.
        Assert.Equal([1, 2], options.Periods(2024));

        var february = new RetainedTaxesFilter(2024, 2);
        var result = await service.QueryAsync(february, options, None);

        Assert.Equal((1000m, 1066.67m), (result.Value("Impuesto ISR", "Recibidos"), result.Value("Impuesto IVA", "Recibidos")));
        Assert.Equal(1800m, Kpi(result.Kpis, "Nómina retenida"));
        var isr10 = RetainedTaxFields.Isr.Single(x => x.BaseProperty == "TotalRetencionesBaseISR10");
        // The tax label is the base label with "Base " replaced by "Impuesto "; 10% of the 10000
        // base is the 1000 ISR.
        Assert.Equal((10000m, 1000m), (result.Value(isr10.Label, "Recibidos"), result.Value(isr10.Label.Replace("Base ", "Impuesto "), "Recibidos")));
        var concepts = await service.ConceptsAsync(february, new RetainedTaxDetail(IvaIntegrationSource.Income, IvaDetailKind.Concepts, isr10, "Recibidos"), None);
        // Exactly one concept carries that 1000 withholding.
        Assert.Equal(1000m, Assert.Single(concepts).ImporteRetencion);
    }

    [Fact]
    public async Task Fiscal_pre_close_blocks_the_efos_month_and_warns_of_the_cancelled_one()
    {
        var service = Get<FiscalPreCloseService>();
        // Years come newest first here, unlike the ascending lists of the other services.
        Assert.Equal([2025, 2024], await service.LoadYearsAsync(None));

        var march = await service.EvaluateAsync(2024, 3, None);
        var may = await service.EvaluateAsync(2024, 5, None);

        FiscalPreCloseCheck Check(FiscalPreCloseResult result, string id) => result.Checks.Single(x => x.Id == id);
        // March is Blocked overall even though its nonconforming check is only a Warning and its
        // cancelled check is Ready.
        Assert.Equal(FiscalPreCloseStatus.Blocked, march.Status);
        Assert.Equal(Uuid(12), Assert.Single(Check(march, "efos").Evidence).Uuid);
        Assert.Equal(FiscalPreCloseStatus.Warning, Check(march, "nonconforming").Status);
        Assert.Equal(FiscalPreCloseStatus.Ready, Check(march, "cancelled").Status);
        // May's cancelled check cites Uuid(8), the cancelled CFDI of the status test, and May ends
        // as Warning.
        Assert.Equal(Uuid(8), Assert.Single(Check(may, "cancelled").Evidence).Uuid);
        Assert.Equal(FiscalPreCloseStatus.Warning, may.Status);
        // Month 0 throws.
        await Assert.ThrowsAsync<WorkflowException>(() => service.EvaluateAsync(2024, 0, None));
    }

    [Fact]
    public async Task Cfdi_explorer_finds_by_uuid_and_by_rfc()
    {
        var explorer = Get<CfdiExplorerService>();

        // A leading space and lowercase still find Uuid(3), and the result also brings Uuid(4),
        // the payment in its PPD chain.
        var byUuid = await explorer.SearchAsync(CfdiExplorerSearchMode.Uuid, " " + Uuid(3).ToLowerInvariant(), None);
        Assert.Equal([Uuid(3), Uuid(4)], byUuid.Documents.Select(x => x.Uuid).Order());

        var byRfc = await explorer.SearchAsync(CfdiExplorerSearchMode.Rfc, "bbb-020202 bbb", new DateTime(2024, 1, 1), new DateTime(2024, 12, 31), None);
        // The query "bbb-020202 bbb" comes back as BBB020202BBB, upper-cased with the hyphen and
        // space removed.
        Assert.Equal("BBB020202BBB", byRfc.Query);
        Assert.Equal([Uuid(3), Uuid(4), Uuid(13)], byRfc.Documents.Select(x => x.Uuid).Order());
        var invoice = byRfc.Saldos.Single(x => x.UUID == Uuid(3));
        // Uuid(3) shows its 11600 balance as Pendiente.
        Assert.Equal((11600m, "Pendiente"), (invoice.Saldo, invoice.EstatusSaldo));
        await Assert.ThrowsAsync<WorkflowException>(() => explorer.SearchAsync(CfdiExplorerSearchMode.Rfc, "  ", None));
        // Blank input and the five-character "BBB02" both throw instead of searching.
        await Assert.ThrowsAsync<WorkflowException>(() => explorer.SearchAsync(CfdiExplorerSearchMode.Rfc, "BBB02", None));
    }
}
