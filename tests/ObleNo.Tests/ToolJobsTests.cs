/*
 * Drives the tool services end to end: each test gets its own temporary root, Dialogs and service
 * provider, signs in the provider's DesktopSession, seeds the shared CfdiStore where it needs new
 * CFDI, then calls the services in the order a page would and checks results, files under root and
 * the state left in the store. The host and its store serve the whole collection, so tests take
 * distinct UUIDs from Uuid and count what the store held before they act rather than fixed totals.
 */
using System.Globalization;
using System.Text;
using CalnoTia.Objetos.Licencias;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Downloads;
using ObleNo.Application.Files;
using ObleNo.Application.Notifications;
using ObleNo.Application.Support;
using ObleNo.Application.Tools;

namespace ObleNo.Tests;

/// <summary>
/// The tool jobs through the services their pages call,
/// joined as App.xaml.cs joins them, against the vendor API stand-in. Jobs that add CFDI use
/// taxpayer BBB020202BBB, year 2026 and counterparty DDD040404DD4, which no viewer figure counts.
/// </summary>
[Collection("StandIn")]
public sealed class ToolJobsTests(StandInFixture standIn) : IAsyncLifetime
{
    /// <summary>
    /// The taxpayer RFCs of StandInFixture.SignIn, and a counterparty RFC used only by tests that
    /// add CFDI.
    /// </summary>
    private const string Aaa = "AAA010101AAA", Bbb = "BBB020202BBB", Ddd = "DDD040404DD4";
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary root folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("obleno-tools-").FullName;
    private Dialogs dialogs = null!;
    private ServiceProvider provider = null!;

    /// <summary>
    /// Builds a new provider per test, so singletons such as DesktopSession, NotificationService
    /// and the automation coordinators start empty each time.
    /// </summary>
    public Task InitializeAsync()
    {
        dialogs = new Dialogs(Path.Combine(root, "guardados"));
        provider = StandInFixture.Build(StandInFixture.Register(root, dialogs));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The provider is disposed before root is deleted, so services it created are released before
    /// their folder is removed.
    /// </summary>
    public async Task DisposeAsync()
    {
        await provider.DisposeAsync();
        Directory.Delete(root, true);
    }

    private T Get<T>() where T : notnull => provider.GetRequiredService<T>();

    /// <summary>
    /// Signs in the provider's own DesktopSession singleton, which the resolved services share.
    /// </summary>
    private DesktopSession SignIn(string rfc, string account = "usuario") => StandInFixture.SignIn(Get<DesktopSession>(), rfc: rfc, account: account);

    /// <summary>
    /// Uuid(7, 1) gives "D0070001-4E00-4000-8000-000000000001": the job number keeps tests' CFDI
    /// apart in the shared store; n is one digit in every call here, keeping the last group at 12
    /// characters.
    /// </summary>
    private static string Uuid(int job, int n) => $"D{job:000}000{n}-4E00-4000-8000-00000000000{n}";

    [Fact]
    public async Task Diot_is_generated_edited_and_exported_to_text()
    {
        // An invoice of 1000 subtotal, 1160 total and 160 VAT from DDD to BBB, which the May 2026
        // DIOT of BBB picks up.
        standIn.Store.Add(StandInFixture.Invoice(Uuid(7, 1), new DateTime(2026, 5, 10), Ddd, Bbb, 1000m));
        SignIn(Bbb);
        var diot = Get<DiotService>();
        Assert.Contains(2026, await diot.LoadYearsAsync(None));

        // With regenerate false, a DIOT already saved for the period is returned instead of a
        // recomputed one, as the assertion on the second GenerateAsync shows.
        var generated = await diot.GenerateAsync(new DiotFilter(2026, 5), regenerate: false, None);
        var row = Assert.Single(generated.Rows);
        // The paid acts equal the invoice subtotal, 1000; creditable VAT starts at 0 until the
        // user sets it.
        Assert.Equal((Ddd, 1000m, 0m), (row.DT_RFC, generated.PaidActs, generated.CreditableVat));
        // The user marks the supplier's VAT as creditable and saves.
        row.SA_IVA16 = 160m;
        Assert.Equal("DIOT 05/2026 guardada con 1 renglones.", await diot.UpdateAsync(generated, None));

        var saved = await diot.QueryAsync(new DiotFilter(2026, 5), None);
        Assert.Equal(160m, saved.CreditableVat);
        // Generating again without regenerate returns the saved 160, not a fresh 0.
        Assert.Equal(160m, (await diot.GenerateAsync(new DiotFilter(2026, 5), regenerate: false, None)).CreditableVat);
        var path = await Get<DiotTextReportService>().ExportAsync(saved, None);
        var line = Assert.Single(File.ReadAllLines(path));
        Assert.StartsWith($"{Bbb}_DIOT_2026_05_", Path.GetFileName(path));
        // Third-party keys, then the amounts: the 16 % base is the fifth, after four empty border ones.
        Assert.StartsWith($"04|85|{Ddd}{new string('|', 9)}1000|", line);
        Assert.Contains("|160|", line);
        // Regenerating recomputes from the CFDI and drops the edited 160 back to 0.
        Assert.Equal(0m, (await diot.GenerateAsync(new DiotFilter(2026, 5), regenerate: true, None)).CreditableVat);
    }

    [Fact]
    public async Task Ws_sat_request_is_created_verified_and_downloaded()
    {
        // WS SAT requests need the PFX password, so it is set before any request is created.
        GivePfx(SignIn(Aaa));
        var automation = Get<WsSatAutomationCoordinator>();
        var service = Get<WsSatService>();

        // A manual request for CFDI AAA issued over the first quarter of 2024, from 00:00:00 on 1
        // January to 23:59:59 on 31 March.
        await automation.CreateManualAsync(new WsSatNewRequest("Emitidos", new DateTime(2024, 1, 1), TimeSpan.Zero, new DateTime(2024, 3, 31), new TimeSpan(23, 59, 59)), None);
        var row = (await service.LoadAsync(None))[0];
        Assert.Equal(("Aceptada", "Emitidos", true), (row.WsSatEstadoSolicitud, row.Direction, row.IsPending));

        // Each ProcessManualAsync call moves the request one step: this one verifies it, the next
        // one downloads its package.
        await automation.ProcessManualAsync(row, None);
        row = (await service.LoadAsync(None))[0];
        // Issued from January to March 2024: three invoices, a credit note, a payment and two payrolls.
        Assert.Equal(("Terminada", 7, true), (row.WsSatEstadoSolicitud, row.NumeroCFDIs, row.CanDownload));

        await automation.ProcessManualAsync(row, None);
        row = (await service.LoadAsync(None))[0];
        // After the download one package is counted, and the request is neither downloadable nor
        // pending.
        Assert.Equal((1, false, false), (row.NPaquetesDescargados, row.CanDownload, row.IsPending));

        // A received request from one issuer stores that issuer's RFC, and still reads as received.
        await automation.CreateManualAsync(new WsSatNewRequest("Recibidos", new DateTime(2024, 1, 1), TimeSpan.Zero, new DateTime(2024, 3, 31), new TimeSpan(23, 59, 59), Bbb), None);
        Assert.Equal("Recibidos", Assert.Single(await service.LoadAsync(None), x => x.RfcEmisor == Bbb).Direction);
    }

    [Fact]
    public async Task Ws_sat_automation_keeps_its_settings_and_runs_a_cycle()
    {
        var session = SignIn(Bbb);
        GivePfx(session);
        var automation = Get<WsSatAutomationCoordinator>();
        // A weekly schedule for Monday and Thursday at 06:00, following requests every 60 minutes,
        // over a custom range for all of 2024, for issued and received CFDI.
        await automation.SaveAsync(new oUsuarioContribuyenteDescargaWsSAT
        {
            Activo = true, Lunes = true, Jueves = true, HoraGeneracion = new TimeSpan(6, 0, 0), IntervaloSeguimientoMinutos = 60,
            GenerarEmitidos = true, GenerarRecibidos = true, ModoRango = "Personalizado", FechaDesde = new DateTime(2024, 1, 1), FechaHasta = new DateTime(2024, 12, 31),
            TipoComprobante = "Todos", EstadoComprobante = "Todos", TipoConsulta = "CFDI",
        }, None);
        // Saving alone runs nothing: the coordinator waits for its next slot.
        Assert.Equal("Esperando", automation.Snapshot.Status);

        // Runs one cycle at once instead of waiting for the schedule: it creates one request per
        // direction and processes both.
        await automation.RunNowAsync(None);

        Assert.Equal("2 solicitudes creadas y 2 solicitudes procesadas.", automation.Snapshot.History[0].Message);
        // BBB issued one CFDI in 2024 and received three.
        var rows = await Get<WsSatService>().LoadAsync(None);
        Assert.Equal([("Emitidos", "Terminada", 1), ("Recibidos", "Terminada", 3)],
            rows.Where(x => x.TipoDeConsulta == "CFDI").Select(x => (x.Direction, x.WsSatEstadoSolicitud, x.NumeroCFDIs)).OrderBy(x => x.Direction));
        // 2 is BBB's taxpayer ID in the fixture catalogue; the settings are kept per device, RFC
        // and that ID.
        var kept = await Get<IWsSatAutomationStore>().LoadAsync(session.DeviceId, Bbb, 2, None);
        // The mode saved is kept, and the cycle recorded when it generated requests.
        Assert.Equal(("Personalizado", true), (kept!.ModoRango, kept.UltimaGeneracion is not null));
    }

    [Fact]
    public async Task Xml_reading_inspects_uploads_and_processes_the_files_that_income_then_shows()
    {
        SignIn(Bbb);
        var folder = Directory.CreateDirectory(Path.Combine(root, "xml")).FullName;
        string Write(string name, byte[] xml) { var path = Path.Combine(folder, name); File.WriteAllBytes(path, xml); return path; }
        // Five files: two good invoices BBB issued, a copy of the first with the same UUID, one
        // from another issuer, and a file that is not well-formed XML.
        dialogs.Files.AddRange([
            Write("a.xml", StandInFixture.Invoice(Uuid(28, 1), new DateTime(2026, 1, 10), Bbb, Ddd, 1000m)),
            Write("b.xml", StandInFixture.Invoice(Uuid(28, 2), new DateTime(2026, 1, 20), Bbb, Ddd, 2000m)),
            Write("copia-a.xml", StandInFixture.Invoice(Uuid(28, 1), new DateTime(2026, 1, 10), Bbb, Ddd, 1000m)),
            Write("ajeno.xml", StandInFixture.Invoice(Uuid(28, 3), new DateTime(2026, 1, 12), "EEE050505EE5", Ddd, 500m)),
            Write("roto.xml", "<cfdi:Comprobante"u8.ToArray())]);
        var reading = Get<XmlReadingService>();

        var items = await reading.PickAndInspectAsync(null, None);
        // Statuses follow the picked order: the copy is flagged by its repeated UUID, and the
        // foreign issuer by an RFC that is not the selected taxpayer's.
        Assert.Equal(["Listo", "Listo", "Duplicado", "RFC ajeno", "XML inválido"], items.Select(x => x.Status));
        var result = await reading.UploadAndReadAsync(items, null, None);

        // Only the two ready files are uploaded, and both fall in one processed group.
        Assert.Equal((2, 1), (result.Uploaded, result.ProcessedGroups));
        Assert.Equal(["Procesado", "Procesado"], result.Items.Where(x => x.CanProcess).Select(x => x.Status));
        var income = Get<IncomeService>();
        var options = await income.LoadAsync(None);
        var january = (await income.QueryAsync(new IncomeFilter("Emitidos", 2026), options, None)).Months[0];
        // January income is 1160 + 2320 = 3480, the totals of the 1000 and 2000 subtotal invoices
        // with 16 % VAT, from two current CFDI.
        Assert.Equal((3480m, 2), (january.Summary.Total, january.Summary.Vigentes));
    }

    [Fact]
    public async Task Sat_metadata_is_read_and_sets_statuses_and_pending_downloads()
    {
        // Its total of 580 matches the first metadata row, the one the store already holds.
        standIn.Store.Add(StandInFixture.Invoice(Uuid(29, 1), new DateTime(2026, 2, 5, 10, 0, 0), Bbb, Ddd, 500m));
        SignIn(Bbb);
        var path = Path.Combine(root, "metadata.txt");
        // Tilde-separated rows after a header: the first is cancelled (status 0 with a
        // cancellation date), the second current and not yet in the store, the third has a
        // thousands comma in its amount.
        File.WriteAllLines(path, [
            "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion",
            $"{Uuid(29, 1)}~{Bbb}~BETA~{Ddd}~DELTA~SAT970701NN3~2026-02-05 10:00:00~2026-02-05 10:00:30~580.00~I~0~2026-02-20 12:00:00",
            $"{Uuid(29, 2)}~{Bbb}~BETA~{Ddd}~DELTA~SAT970701NN3~2026-02-12 09:00:00~2026-02-12 09:00:30~1160.00~I~1~",
            $"{Uuid(29, 3)}~{Bbb}~BETA~{Ddd}~DELTA~SAT970701NN3~2026-02-13 09:00:00~2026-02-13 09:00:30~1,160.00~I~1~"]);
        dialogs.Files.Add(path);
        var metadata = Get<SatMetadataService>();

        var document = await metadata.PickAndReadAsync(None);
        // The third row is skipped, leaving two rows worth 580 + 1160 = 1740.
        Assert.Equal(("Emitidos", 2, 1, 1740m), (document!.Direction, document.Rows.Count, document.SkippedRows, document.Total));
        // The known UUID gets its cancelled status; the unknown one is marked pending download.
        Assert.Equal("Metadata Emitidos leída: 2 CFDI, 1 con estatus actualizado y 1 pendientes de descarga.", await metadata.UploadAsync(document, None));

        var status = Get<CfdiStatusService>();
        var cancelled = Assert.Single((await status.QueryAsync(new StatusFilter(2026, "Cancelados"), None)).Rows);
        // The cancellation date from the metadata comes back in ISO form.
        Assert.Equal((Uuid(29, 1), "2026-02-20T12:00:00"), (cancelled.UUID, cancelled.FechaCancelacion));
        Assert.Equal(Uuid(29, 2), Assert.Single(await status.QueryPendingAsync(2026, None)).UUID);
    }

    [Fact]
    public async Task Opening_a_cfdi_saves_its_xml_into_the_document_folder_and_previews_it()
    {
        SignIn(Aaa);
        var uuid = "CFD10001-4E00-4000-8000-000000000001";
        // A CFDI AAA issued in January 2024 that the store already holds.
        var row = (await Get<CfdiStatusService>().QueryAsync(new StatusFilter(2024, Period: 1), None)).Rows.Single(x => x.UUID == uuid);
        var documents = Get<DocumentService>();
        var workspace = Get<ArtifactWorkspace>();

        await documents.OpenAsync(row, ".xml", None);

        // Documents are laid out under root by RFC, then Facturas, direction, year, month without
        // a leading zero, and CFDI type, named by UUID.
        var path = Path.Combine(root, Aaa, "Facturas", "Emitidos", "2024", "1", "I", uuid + ".xml");
        Assert.Equal(path, workspace.Preview!.Path);
        // The file holds the exact bytes the store keeps for that UUID.
        Assert.Equal(standIn.Store.Find(uuid)!.Xml, File.ReadAllBytes(path));
        Assert.Equal("cfdi:Comprobante", workspace.Preview.Xml!.Name);
        // The PDF is saved beside it and previewed from its bytes.
        await documents.OpenAsync(row, ".pdf", None);
        Assert.Equal(Path.ChangeExtension(path, ".pdf"), workspace.Preview!.Path);
        // Latin1 maps each byte to one character, so the check reads the file's first four bytes
        // unchanged.
        Assert.StartsWith("%PDF", System.Text.Encoding.Latin1.GetString(workspace.Preview.Pdf!));
    }

    [Fact]
    public async Task Xml_synchronization_writes_the_pending_xml_into_the_folder_layout()
    {
        SignIn(Aaa);
        // Counts each CFDI and retention once per taxpayer it belongs to, so one between AAA and
        // BBB counts twice, once for each tree it is written to.
        var held = new[] { Aaa, Bbb }.Sum(rfc => standIn.Store.Of(rfc).Count() + standIn.Store.Retentions.Values.Count(x => x.Direction(rfc) != ""));
        var sync = Get<XmlSynchronizationService>();

        var result = await sync.SynchronizeAsync(null, None);

        // Both catalogue taxpayers are synchronised and every pending XML is downloaded.
        Assert.Equal((2, held, held), (result.Taxpayers, result.Pending, result.Downloaded));
        var issued = Path.Combine(root, Aaa, "Facturas", "Emitidos", "2024", "1", "I", "CFD10001-4E00-4000-8000-000000000001.xml");
        Assert.Equal(standIn.Store.Find("CFD10001-4E00-4000-8000-000000000001")!.Xml, File.ReadAllBytes(issued));
        // The invoice AAA issued to BBB lands in both taxpayers' trees.
        Assert.True(File.Exists(Path.Combine(root, Bbb, "Facturas", "Recibidos", "2024", "2", "I", "CFD10003-4E00-4000-8000-000000000003.xml")));
        // A second run finds the files already written and has nothing pending.
        Assert.Equal(0, (await sync.SynchronizeAsync(null, None)).Pending);
    }

    [Fact]
    public async Task Gardabex_template_is_filled_imported_reconciled_and_exported()
    {
        // Signs in under the GARDABEX account.
        SignIn(Bbb, account: "GARDABEX");
        var template = await Get<IGardabexTemplateService>().DownloadAsync(None);
        // CFD10013 is the 4,640.00 invoice BBB issued on 2024-06-10; the second sale has no CFDI.
        Fill(template, "ExpVentas",
            ["Factura F-13", "", "Factura", "F-13", "2024-06-10", "AAA", "1", "ALM1", "4000", "640", "4640", "P-1", "1", "CONCLUIDO", "CFD10013-4E00-4000-8000-000000000013", "AG", "US", "2024-06-10", "SI", "Venta"],
            ["Factura F-14", "", "Factura", "F-14", "2024-06-15", "Público", "1", "ALM1", "1000", "160", "1160", "P-2", "2", "CONCLUIDO", "", "AG", "US", "2024-06-15", "SI", "Venta"]);
        // The first row names the account; the next two are movements for the two sales.
        Fill(template, "AuxConta",
            ["", "1105-001-000", "Clientes nacionales"],
            ["1", "CC01", "P-1", "Venta F-13", "VTAS", "Factura", "F-13", "", "1", "2024-06-10", "4640", "0"],
            ["1", "CC01", "P-2", "Venta F-14", "VTAS", "Factura", "F-14", "", "1", "2024-06-15", "1160", "0"]);
        dialogs.Files.Add(template);
        var gardabex = Get<GardabexReconciliationService>();

        var imported = await gardabex.PickAndImportAsync(None);

        Assert.Equal((2, 2), (imported!.SalesRows, imported.AccountingRows));
        Assert.Equal([(2024, 6)], (await gardabex.LoadParametersAsync(None)).Select(x => (x.Ejercicio, x.Periodo)));
        var data = await gardabex.QueryAsync(2024, 6, None);
        // F-13 matches its CFDI for 4640; F-14 has none, so its SAT total is 0.
        Assert.Equal([("Conciliado", 4640m), ("Sin CFDI", 0m)], data.lstVta.Select(x => (x.Indicador, x.TotalSAT)));
        // Accounting minus SAT: 4640 - 4640 = 0 for F-13 and 1160 - 0 = 1160 for F-14.
        Assert.Equal([0m, 1160m], data.lstConta.Select(x => x.Diferencia_ContaSAT));
        var saved = await Get<GardabexReconciliationReportService>().ExportAccountingAsync(data.lstConta, 2024, 6, None);
        Assert.Equal($"{Bbb}_BrareNor_ConciliacionVentas_Contabilidad_SAT_2024_06.xlsx", Path.GetFileName(saved));
        Assert.True(new FileInfo(saved).Length > 0);
    }

    [Fact]
    public async Task Notifications_marked_read_stay_read()
    {
        SignIn(Aaa);
        var notifications = Get<NotificationService>();
        // The last string is the deduplication key that Alert looks the notice up by.
        Assert.True(await Get<OperationalAlertPublisher>().TryPublishAsync("PRUEBA", "INFO", "Pruebas", "Alerta de prueba", "Alerta publicada por la prueba.", "/", "prueba:alerta", new { }, None));
        // Both local functions search Items on each call, so they see the list LoadAsync reloads.
        NotificationItem Notice() => notifications.Items.Single(x => x.Titulo == "Declaración mensual");
        NotificationItem Alert() => notifications.Items.Single(x => x.ClaveDeduplicacion == "prueba:alerta");
        var pending = notifications.PendingCount;
        Assert.True(Notice().IsPending && Alert().IsPending);

        await notifications.SetStatusAsync(Notice(), pending: false, None);
        await notifications.SetStatusAsync(Alert(), "ATENDIDA", None);
        await notifications.LoadAsync(None);

        // Two notices left pending status, so the pending count drops by two.
        Assert.Equal(("LEIDO", "ATENDIDA", pending - 2), (Notice().Estatus, Alert().Estatus, notifications.PendingCount));
        // Puts the notice back to pending in the shared store, which outlives this test.
        await notifications.SetStatusAsync(Notice(), pending: true, None);
    }

    [Fact]
    public async Task Support_request_is_sent_with_its_attachment_and_an_oversized_one_is_refused()
    {
        SignIn(Aaa);
        var support = Get<SupportService>();
        // The store's mail count before sending; the request number and the final check are
        // relative to it.
        var sent = standIn.Store.SupportMails.Count;
        // An array of the given size, starting with the eight fixed bytes and zero after them.
        byte[] Png(int size) { var bytes = new byte[size]; new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.CopyTo(bytes, 0); return bytes; }
        var request = new SupportSubmissionInput("Soporte técnico", "Lectura XML", "El XML de marzo no se procesa.", "", "", "", false, false,
            [new SupportAttachmentInput("captura.png", "image/png", Png(1000))]);

        var result = await support.SendAsync(request, None);

        Assert.Equal($"Solicitud de soporte #{sent + 1} recibida (Soporte técnico).", result.Message);
        var attachment = Assert.Single(standIn.Store.SupportMails.Last().Adjuntos);
        // The attachment reaches the store as Base64 whose decoded length is still 1000 bytes.
        Assert.Equal(("captura.png", "image/png", 1000), (attachment.NombreArchivo, attachment.ContentType, Convert.FromBase64String(attachment.ContenidoBase64).Length));
        // 3 * 1024 * 1024 = 3,145,728 bytes, over the 2 MB limit.
        var refused = await Assert.ThrowsAsync<WorkflowException>(() => support.SendAsync(request with { Attachments = [new("pantalla.png", "image/png", Png(3 * 1024 * 1024))] }, None));
        Assert.Equal("Cada imagen puede pesar como máximo 2 MB.", refused.Message);
        // The refused request added no mail to the store.
        Assert.Equal(sent + 1, standIn.Store.SupportMails.Count);
    }

    /// <summary>Gives every taxpayer of the catalogue an e.firma (PFX) password, which WS SAT requests need.</summary>
    private static void GivePfx(DesktopSession session)
    {
        // Changes copies of the taxpayers and hands them back through UpdateCatalog, the same path
        // as the catalogue update in SessionTests.
        var catalog = session.Taxpayers.Select(x => session.CopyTaxpayer(x.Id)).ToList();
        catalog.ForEach(x => x.ContrasenaPFX = "clave-pfx");
        session.UpdateCatalog(catalog);
    }

    /// <summary>Appends rows of text cells below the header of one sheet of the template, as a user fills it.</summary>
    private static void Fill(string path, string sheetName, params string[][] rows)
    {
        // Opened for editing; disposing the document at the end of the method writes the changes
        // back to the file.
        using var document = SpreadsheetDocument.Open(path, true);
        var workbook = document.WorkbookPart!;
        // Single throws if the template has no sheet of that name.
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().Single(x => x.Name == sheetName);
        var data = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet.GetFirstChild<SheetData>()!;
        foreach (var values in rows)
        {
            // Assumes rows are numbered from 1 with no gaps: with only the header row the first
            // row added is 2, the next 3.
            var index = (uint)data.Elements<Row>().Count() + 1;
            var row = new Row { RowIndex = index };
            // Column letters come from 'A' plus the index, so a row can reach at most column Z;
            // the 20 values of an ExpVentas row fill A to T.
            for (var c = 0; c < values.Length; c++)
                if (values[c].Length > 0)
                    row.Append(new Cell { CellReference = (char)('A' + c) + index.ToString(CultureInfo.InvariantCulture), DataType = CellValues.InlineString, InlineString = new InlineString(new Text(values[c])) });
            data.Append(row);
        }
    }
}
