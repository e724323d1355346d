/*
 * Backs the support-request page. It maps the "origen" query route to a module name and the
 * "solicitud" query to a known category, collects image attachments, and asks for confirmation
 * before sending the form and attachments through SupportService. Attachment byte arrays are
 * zeroed whenever they leave the list: on rejection, on removal, after a send, and on disposal.
 * After a successful send the form is reset but keeps the module.
 */
using ObleNo.Application.Access;
using ObleNo.Application.Support;
using ObleNo.UI.Components;
using Microsoft.AspNetCore.Components;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace ObleNo.UI.Pages;

[Route("/soporte")]
public partial class Support : WorkflowComponent
{
    /// <summary>
    /// Keys are route paths without leading or trailing slashes, matched case-insensitively. The
    /// empty key catches a missing or root origin.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RouteModules =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [""] = "Inicio",
            ["manual"] = "Manual de usuario",
            ["dash"] = "Dash",
            ["impuestos/diot"] = "DIOT",
            ["buscar"] = "Explorador CFDI",
            ["contribuyentes"] = "Contribuyentes",
            ["notificaciones"] = "Notificaciones",
            ["descargas/sat"] = "Descarga XML SAT",
            ["descargas/ws-sat"] = "Descarga XML WS SAT",
            ["visores/ingresos"] = "Visor SAT · Ingreso",
            ["visores/egresos"] = "Visor SAT · Egreso",
            ["visores/pagos"] = "Visor SAT · Pago",
            ["visores/nomina"] = "Visor SAT · Nómina",
            ["visores/duplicados"] = "CFDI duplicados",
            ["visores/estatus"] = "Estatus CFDI",
            ["visores/efos"] = "EFOS",
            ["integraciones/relacionados"] = "Documentos relacionados",
            ["integraciones/ppd"] = "Integración PPD",
            ["integraciones/ppd-cadena"] = "Cadena documental PPD",
            ["integraciones/no-conformes"] = "CFDI no conformes",
            ["impuestos/traslados"] = "Impuestos · Traslados",
            ["impuestos/retenciones"] = "Impuestos · Retenciones",
            ["herramientas/cierre-fiscal"] = "Control de cierre fiscal",
            ["herramientas/lectura-xml"] = "Lectura XML",
            ["herramientas/metadata-sat"] = "Leer Metadata SAT",
            ["herramientas/sincronizacion-xml"] = "Sincronización XML"
        };
    /// <summary>
    /// The distinct display names in sorted order, with "Otro módulo" appended last as the fallback
    /// used when no route matches.
    /// </summary>
    private static readonly IReadOnlyList<string> Modules =
        [.. RouteModules.Values.Distinct().OrderBy(x => x), "Otro módulo"];

    private readonly List<SupportAttachmentInput> attachments = [];
    private FormModel model = new();
    private bool confirming;
    /// <summary>
    /// Records the last Origin handled, so a repeated parameter pass with the same origin does not
    /// reset a module the user already changed.
    /// </summary>
    private string? loadedOrigin;
    [Inject] private SupportService Service { get; set; } = default!;
    [Inject] private DesktopSession Session { get; set; } = default!;

    [Parameter]
    [SupplyParameterFromQuery(Name = "origen")]
    public string? Origin { get; set; }

    [Parameter]
    [SupplyParameterFromQuery(Name = "solicitud")]
    public string? RequestedCategory { get; set; }

    private string ConfirmationMessage => 
        $"Se enviará “{model.Category}” sobre {model.Module}, con {attachments.Count} evidencia(s). ¿Deseas continuar?";
    /// <summary>
    /// A default expiry value is shown as unavailable instead of being formatted as a real date.
    /// </summary>
    private string ValidUntil => Session.LicenseDetails.ValidUntil == default
        ? "No disponible"
        : Session.LicenseDetails.ValidUntil.ToString("dd MMM yyyy", CultureInfo.GetCultureInfo("es-MX"));

    protected override void OnParametersSet()
    {
        if (string.Equals(loadedOrigin, Origin, StringComparison.Ordinal)) return;
        loadedOrigin = Origin;
        // For example, "%2Fvisores%2Fpagos%3Fx%3D1" unescapes to "/visores/pagos?x=1", drops the
        // query to "/visores/pagos" and trims to "visores/pagos", which gives "Visor SAT · Pago".
        // A null origin becomes "" and gives "Inicio".
        var route = Uri.UnescapeDataString(Origin ?? "")
            .Split(['?', '#'])[0].Trim('/');
        model.Module = RouteModules.TryGetValue(route, out var module)
            ? module : "Otro módulo";

        var requested = Uri.UnescapeDataString(RequestedCategory ?? "");
        // Stores the list's own spelling rather than the query text. An unknown or empty value
        // leaves Category unchanged.
        if (SupportOptions.Categories.Contains(requested, StringComparer.OrdinalIgnoreCase))
            model.Category = SupportOptions.Categories.First(
                x => x.Equals(requested, StringComparison.OrdinalIgnoreCase));
    }

    private void AddAttachment(SupportAttachmentInput item)
    {
        // Rejected images have their bytes zeroed too, so image content never outlives the page.
        if (attachments.Count >= SupportAttachmentPolicy.MaximumFiles) { Array.Clear(item.Content); return; }
        // Duplicates are detected by file name, ignoring case, not by content.
        if (attachments.Any(x => string.Equals(x.FileName, item.FileName, StringComparison.OrdinalIgnoreCase)))
        { Array.Clear(item.Content); Notice = "Esa imagen ya está agregada."; return; }
        attachments.Add(item);
    }

    private void RemoveAttachment(SupportAttachmentInput item)
    {
        // Only an item actually in the list is zeroed.
        if (!attachments.Remove(item)) return;
        Array.Clear(item.Content);
    }

    private void RequestConfirmation() { Notice = null; confirming = true; }
    private void CancelConfirmation() => confirming = false;
    /// <summary>
    /// The lines after SendAsync run only if it completes without throwing. On an exception the
    /// form, the attachments and the confirmation state stay as they were.
    /// </summary>
    private Task Send() => RunAsync(async () =>
    {
        var result = await Service.SendAsync(new(model.Category, model.Module,
            model.Comments, model.Steps, model.ExpectedResult, model.ActualResult,
            model.IncludeTechnicalInformation, model.IncludeTaxpayer, attachments.ToArray()),
            Lifetime.Token);
        confirming = false; ClearAttachments();
        // Replaces the model with a fresh one, so the validation defaults return while the chosen
        // module is kept.
        var module = model.Module; model = new() { Module = module };
        Notice = result.Message;
    });
    private void ClearAttachments()
    {
        foreach (var item in attachments) Array.Clear(item.Content);
        attachments.Clear();
    }
    private static string Text(string value)
        => string.IsNullOrWhiteSpace(value) ? "No disponible" : value;
    /// <summary>
    /// For example, 1.50 becomes "1.5" and 2 becomes "2". Zero or a negative value means no version
    /// is known.
    /// </summary>
    private static string Version(decimal value)
        => value <= 0 ? "No disponible" : value.ToString(
            "0.############################", CultureInfo.InvariantCulture);
    public override void Dispose()
    {
        // Zeroes any images still held before base disposal runs.
        ClearAttachments();
        base.Dispose();
    }

    private sealed class FormModel
    {
        [Required(ErrorMessage = "Selecciona un tipo de solicitud.")]
        public string Category { get; set; } = "";
        /// <summary>
        /// Starts as "Inicio" until OnParametersSet derives the module from the origin.
        /// </summary>
        public string Module { get; set; } = "Inicio";
        [Required(ErrorMessage = "Describe tu solicitud.")]
        [MinLength(10, ErrorMessage = "Captura al menos 10 caracteres.")]
        [StringLength(3000)]
        public string Comments { get; set; } = "";
        [StringLength(1500)] public string Steps { get; set; } = "";
        [StringLength(1000)] public string ExpectedResult { get; set; } = "";
        [StringLength(1000)] public string ActualResult { get; set; } = "";
        /// <summary>
        /// Technical information is included by default. The taxpayer is included only when the
        /// user opts in.
        /// </summary>
        public bool IncludeTechnicalInformation { get; set; } = true;
        public bool IncludeTaxpayer { get; set; }
    }
}
