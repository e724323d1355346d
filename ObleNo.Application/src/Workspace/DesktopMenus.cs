/*
 * Builds the desktop navigation menu from one static tree of groups and items. The special-tools
 * branch is hidden unless the account qualifies. ForAccount reduces an account name to a yes/no
 * flag. ForAccess copies every group with its items passed through a recursive filter. The shared
 * Groups tree is never modified; each call returns new arrays.
 */
namespace ObleNo.Application.Workspace;

public static class DesktopMenus
{
    /// <summary>
    /// Only the exact name matches after trimming, so "GARDABEX2" or "GARDA BEX" leaves the special
    /// tools hidden.
    /// </summary>
    public static IReadOnlyList<DesktopMenuGroup> ForAccount(string account)
    {
        // Surrounding whitespace and letter case are ignored, so " gardabex " also unlocks the special
        // tools. A null account throws here.
        var special = account.Trim().Equals("GARDABEX",StringComparison.OrdinalIgnoreCase);
        return ForAccess(special);
    }

    /// <summary>
    /// Groups themselves are never removed here. A group whose items all get filtered out would
    /// still be returned, with an empty Items list.
    /// </summary>
    public static IReadOnlyList<DesktopMenuGroup> ForAccess(bool specialTools)
    {
        return Groups.Select(group => group with { Items = Visible(group.Items, specialTools) }).ToArray();
    }

    /// <summary>
    /// Recursive filter: drops the special-tools entry at any depth unless isGardabex, then drops any
    /// parent whose children all got filtered out. Items with null Children are leaf links and
    /// always kept.
    /// </summary>
    private static IReadOnlyList<DesktopMenuItem> Visible(IReadOnlyList<DesktopMenuItem> items,bool isGardabex)
    {
        // The order of steps matters. The id check runs before the recursion at each depth, so a
        // hidden branch is never descended into. The empty check runs after it, so a parent is
        // dropped once its children have been filtered away. A parent declared with an empty child
        // list is dropped too. Without the special flag, the "tools" group goes from six entries
        // to five, and the "viewers" parents keep all their children.
        return items
            .Where(item => isGardabex || item.Id!="special-tools")
            .Select(item => item.Children is { Count:>0 } children ? item with { Children = Visible(children,isGardabex) } : item)
            .Where(item => item.Children is not { Count:0 })
            .ToArray();
    }

    /// <summary>
    /// Entries with three positional arguments are leaf links. Entries built with Children are
    /// parent nodes that Visible descends into. "special-tools" is the only id the filter acts on,
    /// and it drops both of its children with it.
    /// </summary>
    public static IReadOnlyList<DesktopMenuGroup> Groups { get; } =
    [
        new(
            "downloads",
            "Descargas XML",
            "cloud",
            [
                new("sat","Descargar XML SAT","descargas/sat"),
                new("ws-sat","Descarga XML WS SAT","descargas/ws-sat")
            ]),
        new(
            "viewers",
            "Visores e integraciones",
            "chart",
            [
                new("sat-viewers","Visor SAT",Children:
                [
                    new("income","Ingreso","visores/ingresos"),
                    new("expense","Egreso","visores/egresos"),
                    new("payments","Pago","visores/pagos"),
                    new("payroll","Nómina","visores/nomina")
                ]),
                new("cfdi-viewers","Visor CFDI(s)",Children:
                [
                    new("duplicates","Duplicados","visores/duplicados"),
                    new("status","Estatus","visores/estatus"),
                    new("efos","EFOS","visores/efos")
                ]),
                new("integrations","Visor CFDI(s) Integraciones",Children:
                [
                    new("related","Documentos relacionados","integraciones/relacionados"),
                    new("ppd","Integración Ingresos PPD","integraciones/ppd"),
                    new("ppd-chain","Cadena documental PPD","integraciones/ppd-cadena"),
                    new("nonconforming","CFDI(s) No Conformes a la Guía de Llenado SAT","integraciones/no-conformes")
                ]),
                new("taxes","Visor Impuestos",Children:
                [
                    new("transferred","Traslados","impuestos/traslados"),
                    new("withheld","Retenciones","impuestos/retenciones")
                ])
            ]),
        new(
            "tools",
            "Herramientas",
            "search",
            [
                new("fiscal-close","Control de cierre fiscal","herramientas/cierre-fiscal"),
                new("uuid","Explorador CFDI","buscar"),
                new("xml-reading","Lectura XML","herramientas/lectura-xml"),
                new("metadata-sat","Leer Metadata SAT","herramientas/metadata-sat"),
                new("xml-sync","Sincronización XML","herramientas/sincronizacion-xml"),
                new("special-tools","Especiales",Children:
                [
                    new("gardabex-organizer","Cliente Especial · Organizador XML","herramientas/brarenor/organizador-xml"),
                    new("gardabex-reconciliation","Cliente Especial · Conciliación Vtas/Conta/SAT","herramientas/brarenor/conciliacion")
                ])
            ])
    ];
}
