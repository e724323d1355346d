/*
 * Blazor page that lets a user choose a fiscal year and period, query or generate DIOT rows
 * through DiotService, edit them in a grid, save them and export a TXT upload file.
 * OnInitializedAsync fills the year list. ChangeYear and ChangePeriod discard any shown result.
 * Consult either applies the queried rows or, when none exist, opens a dialog whose confirmation
 * calls GenerateAsync. The page owns one rows list that result, the grid and the document explorer
 * all read, so edits in the grid flow straight into the summaries. Each service call takes a fresh
 * token source linked to the page lifetime, which cancels the call before it.
 */
using CalnoTia.VisorCFDI;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Contracts;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Pages;

[Route("/impuestos/diot")]
public class Diot : WorkflowComponent
{
    [Inject] private DiotService Service { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;
    [Inject] private DiotTextReportService TextReport { get; set; } = default!;

    /// <summary>
    /// Period 0 stands for the whole year, as ReportTitle shows; months use 1 to 12.
    /// </summary>
    private int year;
    private int period;
    private IReadOnlyList<int> years = [];
    private DiotResult? result;
    /// <summary>
    /// The same list instance is handed to result and to the grid, so it is only ever cleared and
    /// refilled in place, never replaced.
    /// </summary>
    private readonly List<DiotRow> rows = [];
    /// <summary>
    /// Rows added on this page and not yet reloaded from the service; membership decides which rows
    /// the grid may remove.
    /// </summary>
    private readonly HashSet<DiotRow> manualRows = [];
    private ConfirmationAction? confirmation;
    private bool hasChanges;
    /// <summary>
    /// Token source of the latest service call; replaced by NewRequest and cancelled by Cancel and
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// For example, year 2024 and period 3 give "DIOT 2024 Periodo 03", and period 0 gives "DIOT
    /// 2024 Ejercicio".
    /// </summary>
    private string ReportTitle => $"DIOT {year} {(period == 0 ? "Ejercicio" : $"Periodo {period:00}")}";
    /// <summary>
    /// Only rows carrying a UUID reach the document explorer; the list is rebuilt on every read, so
    /// each render filters it more than once.
    /// </summary>
    private IReadOnlyList<DiotRow> DocumentRows => [.. rows.Where(x => !string.IsNullOrWhiteSpace(x.UUID))];

    /// <summary>
    /// The confirmation dialogs are rendered after the page component and outside SessionGate, and
    /// the variable confirmation chooses which one shows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IconPage>(0);
        builder.AddComponentParameter(1, "Title", "DIOT");
        builder.AddComponentParameter(2, "Description", "Integra operaciones con terceros, IVA acreditable, no acreditable y datos adicionales desde los CFDI del período seleccionado.");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<SessionGate>(4);
            page.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildContent);
            page.CloseComponent();
        }));
        builder.CloseComponent();

        // Both dialogs confirm through ConfirmAction, which reads confirmation to tell generation
        // from regeneration.
        if (confirmation == ConfirmationAction.Generate)
        {
            builder.OpenComponent<IconConfirmDialog>(90);
            builder.AddComponentParameter(91, "Title", "No existe DIOT");
            builder.AddComponentParameter(92, "Message", "No existe información DIOT para el ejercicio y período seleccionados. ¿Deseas generarla ahora?");
            builder.AddComponentParameter(93, "ConfirmText", "Generar DIOT");
            builder.AddComponentParameter(94, "Busy", Busy);
            builder.AddComponentParameter(95, "Confirmed", EventCallback.Factory.Create(this, ConfirmAction));
            builder.AddComponentParameter(96, "Cancelled", EventCallback.Factory.Create(this, CloseConfirmation));
            builder.CloseComponent();
        }
        else if (confirmation == ConfirmationAction.Regenerate)
        {
            builder.OpenComponent<IconConfirmDialog>(97);
            builder.AddComponentParameter(98, "Title", "Regenerar DIOT");
            builder.AddComponentParameter(99, "Message", "La DIOT existente será calculada nuevamente y los cambios locales no guardados serán reemplazados. ¿Deseas continuar?");
            builder.AddComponentParameter(100, "ConfirmText", "Regenerar");
            builder.AddComponentParameter(101, "ConfirmVariant", "danger");
            builder.AddComponentParameter(102, "Icon", "warning");
            builder.AddComponentParameter(103, "Busy", Busy);
            builder.AddComponentParameter(104, "Confirmed", EventCallback.Factory.Create(this, ConfirmAction));
            builder.AddComponentParameter(105, "Cancelled", EventCallback.Factory.Create(this, CloseConfirmation));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Rendered only as SessionGate's child content.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WorkflowFeedback>(6);
        builder.AddComponentParameter(7, "Error", Error);
        builder.AddComponentParameter(8, "Notice", Notice);
        builder.AddComponentParameter(9, "Busy", Busy);
        builder.CloseComponent();

        builder.OpenComponent<DiotFilters>(11);
        builder.AddComponentParameter(12, "Years", years);
        builder.AddComponentParameter(13, "Year", year);
        builder.AddComponentParameter(14, "Period", period);
        builder.AddComponentParameter(15, "Busy", Busy);
        builder.AddComponentParameter(16, "YearChanged", EventCallback.Factory.Create<int>(this, ChangeYear));
        builder.AddComponentParameter(17, "PeriodChanged", EventCallback.Factory.Create<int>(this, ChangePeriod));
        builder.AddComponentParameter(18, "Consult", EventCallback.Factory.Create(this, Consult));
        builder.AddComponentParameter(19, "Cancel", EventCallback.Factory.Create(this, Cancel));
        builder.CloseComponent();

        if (result is not null)
        {
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "diot-export-strip");
            builder.AddMarkupContent(23, "<div><small>ARCHIVO DE CARGA SAT</small><strong>54 campos separados por |, sin encabezados y consolidados por tercero.</strong></div>");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "diot-result-actions");

            builder.OpenComponent<IconButton>(27);
            // Regenerating is offered only while rows exist; an empty period goes through the
            // Generate dialog from Consult.
            builder.AddComponentParameter(28, "Disabled", Busy || result.Rows.Count == 0);
            builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestRegeneration));
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(content => content.AddContent(31, "Regenerar")));
            builder.CloseComponent();

            builder.OpenComponent<IconButton>(33);
            builder.AddComponentParameter(34, "Variant", "primary");
            // Saving also needs hasChanges, which the edit handlers set and which ApplyResult,
            // ClearResult and a successful save reset.
            builder.AddComponentParameter(35, "Disabled", Busy || !hasChanges || result.Rows.Count == 0);
            builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveChanges));
            builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(content => content.AddContent(38, "Guardar cambios")));
            builder.CloseComponent();

            builder.OpenComponent<IconButton>(40);
            builder.AddComponentParameter(41, "Icon", "download");
            builder.AddComponentParameter(42, "Disabled", Busy || result.Rows.Count == 0);
            builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateTxt));
            builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(content => content.AddContent(45, "Generar TXT")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<DiotSummary>(47);
            builder.AddComponentParameter(48, "Result", result);
            builder.CloseComponent();

            builder.OpenComponent<DiotClassification>(50);
            builder.AddComponentParameter(51, "Result", result);
            builder.CloseComponent();

            builder.OpenComponent<DiotEditableGrid>(53);
            builder.AddComponentParameter(54, "Items", rows);
            builder.AddComponentParameter(55, "Busy", Busy);
            // Only rows in manualRows get a remove action; RemoveManualRow checks membership
            // again.
            builder.AddComponentParameter(56, "CanRemove", new Func<DiotRow, bool>(IsManual));
            builder.AddComponentParameter(57, "AddRow", EventCallback.Factory.Create(this, AddManualRow));
            builder.AddComponentParameter(58, "RemoveRow", EventCallback.Factory.Create<DiotRow>(this, RemoveManualRow));
            builder.AddComponentParameter(59, "CellChanged", EventCallback.Factory.Create<DiotEditableGrid.CellChange>(this, ChangeCell));
            builder.CloseComponent();

            builder.OpenElement(61, "section");
            builder.AddAttribute(62, "class", "diot-detail-heading");
            builder.AddMarkupContent(64, "<div><small>INTEGRACIÓN DOCUMENTAL</small><h2>CFDI que conforman la DIOT</h2><p>Los renglones manuales se editan arriba; selecciona aquí un CFDI de origen para revisar sus documentos fiscales.</p></div>");
            builder.OpenComponent<IconBadge>(65);
            builder.AddComponentParameter(66, "Tone", "accent");
            builder.AddComponentParameter(67, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(68, DocumentRows.Count.ToString("N0"));
                content.AddContent(69, " CFDI");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // The explorer is left out when no row has a UUID.
            if (DocumentRows.Count > 0)
            {
                builder.OpenComponent<FiscalDocumentExplorerDrawer<DiotRow>>(70);
                builder.AddComponentParameter(71, "Items", DocumentRows);
                builder.AddComponentParameter(72, "Title", ReportTitle);
                builder.AddComponentParameter(73, "Document", new Func<DiotRow, oVisorCfdiCancelados>(Document));
                builder.AddComponentParameter(74, "Preview", new Func<DiotRow, FiscalDocumentPreview>(Preview));
                builder.AddComponentParameter(75, "Inline", true);
                builder.AddComponentParameter(76, "PreviewContent", (RenderFragment<DiotRow>)(item => content =>
                {
                    content.OpenComponent<DiotRecordPreview>(77);
                    content.AddComponentParameter(78, "Item", item);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.AddMarkupContent(79, "<p class=\"diot-disclaimer\">La integración se genera en tiempo real con la información fiscal disponible. Revisa las clasificaciones y los importes antes de presentar la declaración.</p>");
        }
        else if (!Busy)
        {
            // The empty-state card shows only when there is no result and no work is running.
            builder.OpenComponent<IconCard>(80);
            builder.AddComponentParameter(81, "Class", "diot-empty");
            builder.AddComponentParameter(82, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(83, "div");
                content.AddAttribute(84, "class", "diot-empty-icon");
                content.OpenComponent<IconGlyph>(86);
                content.AddComponentParameter(87, "Name", "layers");
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(89, "<div><small>DECLARACIÓN INFORMATIVA</small><h2>Prepara la DIOT desde tus CFDI</h2><p>Selecciona un ejercicio y un período. ObleNo consolidará terceros, operaciones, IVA y riesgos fiscales sin perder el acceso al XML, PDF y detalle de cada comprobante.</p></div>");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Nothing loads without a selected taxpayer. Years are listed newest first, so the latest one
    /// is preselected; with no years, FirstOrDefault leaves year at 0. If the chosen year is the
    /// current one, the current month is preselected, otherwise period 0 (whole year).
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (Session.SelectedTaxpayer is null) return;
        await RunAsync(async () =>
        {
            IReadOnlyList<int> available = await Service.LoadYearsAsync(Lifetime.Token);
            years = [.. available.OrderDescending()];
            year = years.FirstOrDefault();
            period = year == DateTime.Today.Year ? DateTime.Today.Month : 0;
        });
    }

    /// <summary>
    /// Any shown rows belong to the old filter, so they are dropped and the user must consult
    /// again.
    /// </summary>
    private Task ChangeYear(int value)
    {
        year = value;
        ClearResult();
        return Task.CompletedTask;
    }

    private Task ChangePeriod(int value)
    {
        period = value;
        ClearResult();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The previous source is cancelled before it is disposed, so an earlier call still running
    /// stops. Linking to Lifetime.Token makes disposing the page cancel the new call too.
    /// </summary>
    private CancellationToken NewRequest()
    {
        request?.Cancel();
        request?.Dispose();
        request = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        return request.Token;
    }

    /// <summary>
    /// An empty query result opens the Generate dialog. ClearResult runs first, because it resets
    /// confirmation to null.
    /// </summary>
    private Task Consult() => RunAsync(async () =>
    {
        DiotResult value = await Service.QueryAsync(new DiotFilter(year, period), NewRequest());
        if (value.Rows.Count == 0)
        {
            ClearResult();
            confirmation = ConfirmationAction.Generate;
            return;
        }
        ApplyResult(value);
        // result is non-null here because ApplyResult just set it.
        Notice = $"DIOT consultada con {result!.Documents:N0} CFDI y {result.ThirdParties:N0} terceros.";
    });

    /// <summary>
    /// The source is only cancelled here; NewRequest or Dispose disposes it later.
    /// </summary>
    private void Cancel()
    {
        request?.Cancel();
        Notice = "Consulta DIOT cancelada.";
    }

    /// <summary>
    /// The export uses Lifetime.Token rather than NewRequest, so Cancel does not stop it and it
    /// does not cancel an outstanding query. A blank returned path leaves the notice unchanged.
    /// </summary>
    private Task GenerateTxt() => RunAsync(async () =>
    {
        if (result is null) throw new WorkflowException("Consulta la DIOT antes de generar el archivo TXT.");
        string file = await TextReport.ExportAsync(result, Lifetime.Token);
        if (!string.IsNullOrWhiteSpace(file)) Notice = "Archivo TXT de la DIOT generado correctamente.";
    });

    private void RequestRegeneration() => confirmation = ConfirmationAction.Regenerate;
    private void CloseConfirmation() => confirmation = null;

    /// <summary>
    /// The pending action is captured and cleared before the work starts, so the dialog closes
    /// while it runs and a second confirm finds null and does nothing.
    /// </summary>
    private Task ConfirmAction()
    {
        ConfirmationAction? action = confirmation;
        confirmation = null;
        return action is null ? Task.CompletedTask : RunAsync(async () =>
        {
            DiotResult value = await Service.GenerateAsync(new DiotFilter(year, period), action == ConfirmationAction.Regenerate, NewRequest());
            ApplyResult(value);
            Notice = action == ConfirmationAction.Regenerate
                ? $"DIOT regenerada con {result!.Rows.Count:N0} renglones."
                : $"DIOT generada con {result!.Rows.Count:N0} renglones.";
        });
    }

    /// <summary>
    /// The service's returned message becomes the notice. hasChanges is reset only when UpdateAsync
    /// returns, so a failed save keeps Save enabled.
    /// </summary>
    private Task SaveChanges() => RunAsync(async () =>
    {
        if (result is null) throw new WorkflowException("Consulta o genera la DIOT antes de guardar cambios.");
        Notice = await Service.UpdateAsync(result, NewRequest());
        hasChanges = false;
    });

    /// <summary>
    /// A new row is stamped with the selected year and period for both the declaration fields and
    /// the CFDI fields.
    /// </summary>
    private void AddManualRow()
    {
        DiotRow row = new() { Ejercicio = year, Periodo = period, EjercicioCFDI = year, PeriodoCFDI = period };
        rows.Add(row);
        manualRows.Add(row);
        hasChanges = true;
        RefreshResult();
        Notice = "Se agregó un renglón manual. Captura sus datos antes de generar el TXT.";
    }

    /// <summary>
    /// Rows that did not come from AddManualRow are ignored, so service rows cannot be deleted from
    /// here.
    /// </summary>
    private void RemoveManualRow(DiotRow row)
    {
        if (!manualRows.Remove(row)) return;
        rows.Remove(row);
        hasChanges = true;
        RefreshResult();
        Notice = "Renglón manual eliminado.";
    }

    /// <summary>
    /// The grid reports edits by property name, and reflection writes them onto the row. Unknown or
    /// read-only properties are ignored without a notice.
    /// </summary>
    private void ChangeCell(DiotEditableGrid.CellChange change)
    {
        System.Reflection.PropertyInfo? property = typeof(DiotRow).GetProperty(change.PropertyName);
        if (property is null || !property.CanWrite) return;
        // For numeric cells, blank input stores 0. Otherwise the current culture is tried first
        // and the invariant culture only if that fails. Text neither accepts, such as "abc", only
        // sets a notice and returns before hasChanges, so the row keeps its old value.
        if (change.Numeric)
        {
            string? text = change.Value?.Trim();
            if (string.IsNullOrWhiteSpace(text)) property.SetValue(change.Item, 0m);
            else if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal current) ||
                decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out current)) property.SetValue(change.Item, current);
            else { Notice = $"El valor '{text}' no es un importe válido para la DIOT."; return; }
        }
        else property.SetValue(change.Item, change.Value?.Trim() ?? "");
        // Reached only after a value was written.
        hasChanges = true;
        RefreshResult();
    }

    private bool IsManual(DiotRow row) => manualRows.Contains(row);

    /// <summary>
    /// Builds a new DiotResult over the same rows list with the selected year and period, so the
    /// components bound to result receive a new instance after each edit.
    /// </summary>
    private void RefreshResult() => result = new DiotResult(year, period, rows);

    /// <summary>
    /// The service rows are copied into the page's own list, so later edits and removals act on
    /// that list. Year and period come from the returned value rather than from the filters.
    /// Service rows are never manual, so manualRows is emptied.
    /// </summary>
    private void ApplyResult(DiotResult value)
    {
        rows.Clear();
        rows.AddRange(value.Rows);
        manualRows.Clear();
        result = new DiotResult(value.Year, value.Period, rows);
        hasChanges = false;
    }

    /// <summary>
    /// Also resets confirmation, so any open dialog closes when the filter changes.
    /// </summary>
    private void ClearResult()
    {
        result = null;
        rows.Clear();
        manualRows.Clear();
        confirmation = null;
        hasChanges = false;
    }

    /// <summary>
    /// The page's selected year and period are passed along with the row.
    /// </summary>
    private oVisorCfdiCancelados Document(DiotRow row) =>
        DiotCalculations.Document(row, year, period);

    /// <summary>
    /// Values not kept on a row are passed as empty strings or zeros. The receiver is the selected
    /// taxpayer, or empty strings when none is selected. The CFDI period shows as month/year, such
    /// as "03/2024".
    /// </summary>
    private FiscalDocumentPreview Preview(DiotRow row)
    {
        Taxpayer? taxpayer = Session.SelectedTaxpayer;
        oVisorCfdiCancelados document = Document(row);
        return new(row.UUID, "Recibidos", row.TipoDeComprobante, document.Estatus, "", "",
            $"{row.PeriodoCFDI:00}/{row.EjercicioCFDI}", "", row.EmisorRFC, row.EmisorNombre, taxpayer?.Rfc ?? "",
            taxpayer?.Name ?? "", "", "", row.Moneda, 0, 0, DiotCalculations.PaidActs(row), "",
            row.EmisorRegimenFiscal, "", "");
    }

    /// <summary>
    /// An in-flight service call is cancelled before base disposal, since its source is linked to
    /// Lifetime.Token.
    /// </summary>
    public override void Dispose()
    {
        request?.Cancel();
        request?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Values of confirmation; null means no dialog is open.
    /// </summary>
    private enum ConfirmationAction { Generate, Regenerate }
}
