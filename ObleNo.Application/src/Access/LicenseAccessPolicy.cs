/*
 * Maps workspace routes to cloud-only features and decides from the licence type whether a route
 * may open. FeatureForRoute normalises a route and looks it up in the fixed Features table.
 * CanAccessRoute lets through any route that is not in that table, and otherwise defers to
 * HasCloudPrivileges. RequireCloud runs the same check against a live DesktopSession and throws a
 * WorkflowException carrying the message the UI shows.
 */
namespace ObleNo.Application.Access;

/// <summary>
/// A workspace page that only a licence with cloud privileges opens.
/// </summary>
public sealed record CloudFeature(string Route, string Title, string Description);

/// <summary>
/// Which licence reaches which route. Cloud features need a Cloud licence; a Demo licence tries
/// them as well.
/// </summary>
public static class LicenseAccessPolicy
{
    /// <summary>
    /// Each entry is written in the bare form that FeatureForRoute produces: no leading or trailing
    /// slash, compared without case. A route not listed here is open to every licence.
    /// </summary>
    private static readonly CloudFeature[] Features =
    [
        new("dash", "Dash", "Indicadores, comparativos y riesgos fiscales del contribuyente."),
        new("impuestos/diot", "DIOT", "Genera, clasifica y exporta la DIOT desde tus CFDI."),
        new("descargas/ws-sat", "Descarga XML WS SAT", "Solicitudes de descarga masiva al web service del SAT."),
        new("visores/duplicados", "Visor CFDI(s) · Duplicados", "Detecta comprobantes duplicados por emisor, serie y folio."),
        new("visores/estatus", "Visor CFDI(s) · Estatus", "Consulta vigentes, cancelados y procesos de cancelación."),
        new("visores/efos", "Visor CFDI(s) · EFOS", "Cruza tus operaciones con la lista de EFOS del SAT."),
        new("integraciones/relacionados", "Documentos relacionados", "Revisa las relaciones entre comprobantes."),
        new("integraciones/ppd", "Integración Ingresos PPD", "Concilia facturas PPD contra sus complementos de pago."),
        new("integraciones/ppd-cadena", "Cadena documental PPD", "Sigue cada factura PPD hasta sus pagos."),
        new("integraciones/no-conformes", "CFDI(s) No Conformes", "Comprobantes que no siguen la guía de llenado del SAT."),
        new("impuestos/traslados", "Visor Impuestos · Traslados", "Integración de IVA, IEPS e impuestos locales trasladados."),
        new("impuestos/retenciones", "Visor Impuestos · Retenciones", "Integración de ISR, IVA e impuestos locales retenidos."),
        new("herramientas/cierre-fiscal", "Control de cierre fiscal", "Lista de control con evidencia para el cierre del periodo."),
        new("buscar", "Explorador CFDI", "Consulta un CFDI por UUID o el historial de un RFC."),
        new("herramientas/lectura-xml", "Lectura XML", "Lee e integra tus archivos XML a la nube.")
    ];

    /// <summary>
    /// Only the exact trimmed words Cloud or Demo match, case-sensitively, so null, empty, "cloud"
    /// or any other type returns false.
    /// </summary>
    public static bool HasCloudPrivileges(string? licenseType) => licenseType?.Trim() is "Cloud" or "Demo";

    /// <summary>
    /// Leading slashes, the query and the fragment are ignored, so "/dash?seleccion=2" is "dash".
    /// </summary>
    public static CloudFeature? FeatureForRoute(string? route)
    {
        // Split cuts at the first ? or #, so "/impuestos/diot/#top" becomes "impuestos/diot". A
        // null route becomes the empty path, which matches no feature.
        var path = (route ?? "").Split('?', '#')[0].Trim().Trim('/');
        return Features.FirstOrDefault(x => x.Route.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An unknown or empty route is allowed for any licence, even a null one.
    /// </summary>
    public static bool CanAccessRoute(string? licenseType, string? route) =>
        FeatureForRoute(route) is null || HasCloudPrivileges(licenseType);

    public static void RequireCloud(DesktopSession session, string feature)
    {
        // The sign-in check comes first, so a signed-out user gets the session message rather than
        // the licence one.
        session.RequireAccess();
        // An empty or blank licence type is named "sin identificar" in the message.
        if (!session.HasCloudPrivileges)
            throw new WorkflowException($"{feature} está disponible con ObleNo Cloud. Tu licencia actual es {(string.IsNullOrWhiteSpace(session.LicenseType) ? "sin identificar" : session.LicenseType)}.");
    }
}
