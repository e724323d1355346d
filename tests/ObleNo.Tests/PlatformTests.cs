/*
 * Runs the Windows platform classes against real folders and files: XmlOrganizerService with its
 * store, WindowsXmlSynchronizationStore, the two automation stores, and WindowsDocumentService
 * with ArtifactWorkspace. Each test instance gets a new temp folder, which Dispose removes.
 * SignedIn supplies a session with taxpayer 7 selected, and its RFC shapes the stored paths.
 * Folder fills a subfolder with small files whose text names the file, so a test can tell a copied
 * file from one that was already there. The automation stores are checked by saving through one
 * instance and loading through another.
 */
using System.IO.Compression;
using CalnoTia.Objetos.Licencias;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Files;
using ObleNo.Application.Tools;
using ObleNo.Platform.Windows;

namespace ObleNo.Tests;

/// <summary>
/// The Windows platform classes of ObleNo.Platform.Windows on folders each test makes. The automation stores write
/// their files under the user's local application data, keyed by a machine id only these tests use.
/// </summary>
public sealed class PlatformTests : IDisposable
{
    private const string Rfc = "AAA010101AAA";
    // The automation stores keep one entry per machine and RFC, so each run replaces its own.
    private const string Machine = "PLATFORM-TESTS";
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so each instance gets a distinct
    /// folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("oblenoplatform-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static DesktopSession SignedIn()
    {
        // Tests begin behind the licence check: the session is started as the access service would.
        var session = new DesktopSession();
        session.Start("CUENTA", "Usuario", "EQUIPO-1", DateTime.Today.AddDays(30), [new Taxpayer(7, Rfc, "Contribuyente")], new oInstancia());
        session.SelectTaxpayer(7);
        return session;
    }

    private string Folder(string name, params string[] files)
    {
        var path = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        // Each file's content names it, for example <cfdi name="C.xml"/>. That is how the
        // organizer test shows the C.xml in the destination was left untouched.
        foreach (var file in files) File.WriteAllText(Path.Combine(path, file), $"<cfdi name=\"{file}\"/>");
        return path;
    }

    // The folder dialog needs WPF; the job only asks the organizer to copy.
    private sealed class NoFolderPicker : IFolderPickerService
    {
        public Task<string> PickAsync(CancellationToken ct) => Task.FromResult<string>(null);
    }

    [Fact]
    public async Task Xml_organizer_copies_source_xml_missing_from_validation()
    {
        var service = new XmlOrganizerService(new NoFolderPicker(), new WindowsXmlOrganizerStore(), SignedIn());
        var source = Folder("origen", "A.xml", "B.xml", "C.xml", "nota.txt");
        var validation = Folder("validacion", "a.xml");
        var destination = Folder("destino", "C.xml");

        // nota.txt is ignored, and A.xml counts as present because the validation folder has a.xml
        // in another case. Of B and C, only B is copied, since C is already in the destination.
        // The four expected counts follow from this.
        var result = await service.OrganizeAsync(new(source, validation, destination), CancellationToken.None);

        Assert.Equal(new XmlOrganizerResult(3, 1, 2, 1), result);
        Assert.Equal(["B.xml", "C.xml"], Directory.GetFiles(destination).Select(Path.GetFileName).Order());
        // The file already in the destination is kept as it was.
        Assert.Equal("<cfdi name=\"C.xml\"/>", File.ReadAllText(Path.Combine(destination, "C.xml")));
    }

    [Fact]
    public async Task Xml_organizer_rejects_a_missing_validation_folder()
    {
        var service = new XmlOrganizerService(new NoFolderPicker(), new WindowsXmlOrganizerStore(), SignedIn());
        var destination = Path.Combine(folder, "destino");

        var error = await Assert.ThrowsAsync<WorkflowException>(() =>
            service.OrganizeAsync(new(Folder("origen", "A.xml"), Path.Combine(folder, "no-existe"), destination), CancellationToken.None));

        Assert.Equal("La carpeta de validación no existe.", error.Message);
        // When validation fails, the destination folder is not created.
        Assert.False(Directory.Exists(destination));
    }

    [Fact]
    public async Task Xml_synchronization_store_writes_requested_xml_into_its_layout()
    {
        var store = new WindowsXmlSynchronizationStore(SignedIn(), folder);
        XmlDownloadItem[] rows = [new() { UUID = "11111111-2222-3333-4444-555555555555", RfcContribuyente = Rfc, TipoConsulta = "Emitidos", EjercicioCFDI = 2024, PeriodoCFDI = 5, TipoDeComprobante = "I" }];
        using var zip = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and
        // disposing the archive writes its directory, so zip.ToArray below is a complete zip. One
        // entry sits in a subfolder with an upper-case .XML extension and matches the requested
        // UUID; the other is a UUID no row asks for.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "lote/11111111-2222-3333-4444-555555555555.XML", "99999999-2222-3333-4444-555555555555.xml" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("<cfdi/>");

        // Before anything is stored, the one requested UUID is reported as missing.
        Assert.Single(await store.MissingAsync("CFDI", rows, CancellationToken.None));
        // Only the requested entry is written, so the count is 1 although the zip holds two
        // entries.
        Assert.Equal(1, await store.StoreAsync("CFDI", rows, zip.ToArray(), CancellationToken.None));
        // A second delivery of the same zip keeps the stored file and counts nothing.
        Assert.Equal(0, await store.StoreAsync("CFDI", rows, zip.ToArray(), CancellationToken.None));

        var stored = Assert.Single(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        // The layout is root, RFC, the kind passed in, direction, year, period, TipoDeComprobante,
        // then the UUID with a lower-case .xml extension.
        Assert.Equal(Path.Combine(folder, Rfc, "CFDI", "Emitidos", "2024", "5", "I", rows[0].UUID + ".xml"), stored);
        Assert.Empty(await store.MissingAsync("CFDI", rows, CancellationToken.None));
    }

    [Fact]
    public async Task Xml_synchronization_store_refuses_a_path_segment_that_leaves_its_tree()
    {
        var store = new WindowsXmlSynchronizationStore(SignedIn(), folder);
        // An RFC of ".." would climb out of the store's folder if used as a path segment, so even
        // MissingAsync rejects it.
        XmlDownloadItem[] rows = [new() { UUID = "u", RfcContribuyente = "..", TipoConsulta = "Emitidos", EjercicioCFDI = 2024, PeriodoCFDI = 5, TipoDeComprobante = "I" }];

        var error = await Assert.ThrowsAsync<WorkflowException>(() => store.MissingAsync("CFDI", rows, CancellationToken.None));

        Assert.Equal("La API devolvió una ruta XML no válida.", error.Message);
    }

    [Fact]
    public async Task Sat_download_automation_store_keeps_settings_for_a_new_instance()
    {
        // This run's time tells its own save apart from one left by an earlier run.
        var run = DateTime.Now;
        // The RFC is saved lower-case and padded with spaces, and below it loads back trimmed and
        // upper-cased. The machine is then looked up in lower case, so the machine match ignores
        // case.
        await new WindowsSatDownloadAutomationStore().SaveAsync(new() { MAC = Machine, RFCContribuyente = " aaa010101aaa ", UsuarioContribuyenteID = 7, Activo = true, IntervaloMinutos = 45, UltimaEjecucion = run }, CancellationToken.None);

        var loaded = await new WindowsSatDownloadAutomationStore().LoadAsync(Machine.ToLowerInvariant(), Rfc, 7, CancellationToken.None);

        Assert.NotNull(loaded);
        Assert.Equal((Rfc, true, 45, run), (loaded.RFCContribuyente, loaded.Activo, loaded.IntervaloMinutos, loaded.UltimaEjecucion));
        // Another RFC on the same machine loads nothing, so entries are kept per RFC.
        Assert.Null(await new WindowsSatDownloadAutomationStore().LoadAsync(Machine, "BBB010101BBB", 7, CancellationToken.None));
    }

    [Fact]
    public async Task Ws_sat_automation_store_keeps_settings_for_a_new_instance()
    {
        var run = DateTime.Now;
        // Only Monday is enabled and the generation time is 06:30; both must survive a new store
        // instance.
        await new WindowsWsSatAutomationStore().SaveAsync(new() { MAC = Machine, RFCContribuyente = Rfc, Activo = true, Lunes = true, HoraGeneracion = new TimeSpan(6, 30, 0), UltimaGeneracion = run }, CancellationToken.None);

        // No taxpayer id was set on the saved entry, yet loading with 7 still finds it.
        var loaded = await new WindowsWsSatAutomationStore().LoadAsync(Machine, Rfc, 7, CancellationToken.None);

        Assert.NotNull(loaded);
        Assert.Equal((true, true, new TimeSpan(6, 30, 0), run), (loaded.Activo, loaded.Lunes, loaded.HoraGeneracion, loaded.UltimaGeneracion));
    }

    [Fact]
    public async Task Ws_sat_automation_store_refuses_settings_without_machine()
    {
        // A machine name made only of whitespace counts as missing.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new WindowsWsSatAutomationStore().SaveAsync(new() { MAC = " ", RFCContribuyente = Rfc }, CancellationToken.None));

        Assert.Equal("La configuración WS SAT requiere la máquina y el RFC del contribuyente.", error.Message);
    }

    [Fact]
    public async Task Document_service_saves_finds_and_opens_a_document_by_its_relative_path()
    {
        var session = SignedIn();
        var workspace = new ArtifactWorkspace(session);
        var documents = new WindowsDocumentService(workspace, folder);
        var row = new oVisorCfdiCancelados { UUID = "11111111-2222-3333-4444-555555555555", Tipo = "Emitidos", Ejercicio = 2024, Periodo = 5, EfectoComprobante = "I" };
        // Describe gives the path relative to the document root, and that same string is used in
        // every call below; the first element is not needed here.
        var (_, relative) = DocumentService.Describe(row, Rfc, session.DeviceId, ".xml");

        Assert.False(await documents.ExistsAsync(relative, CancellationToken.None));
        await documents.SaveAsync(relative, "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Total=\"116.00\"/>"u8.ToArray(), CancellationToken.None);
        Assert.True(await documents.ExistsAsync(relative, CancellationToken.None));
        // Opening the document fills workspace.Preview, which the asserts then read.
        await documents.OpenAsync(relative, CancellationToken.None);

        var preview = workspace.Preview;
        Assert.NotNull(preview);
        // For these rows the relative path resolves to root, RFC, Facturas, direction, year,
        // period, effect, then the UUID with .xml.
        Assert.Equal(Path.Combine(folder, Rfc, "Facturas", "Emitidos", "2024", "5", "I", row.UUID + ".xml"), preview.Path);
        // The preview parses the root element; the last space-separated attribute is Total, which
        // comes after the namespace declaration.
        Assert.Equal(("cfdi:Comprobante", "Total=\"116.00\""), (preview.Xml!.Name, preview.Xml.Attributes.Split(' ').Last()));
    }
}
