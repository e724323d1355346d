/*
 * Holds one notification as a mutable data object. Two computed properties derive from the stored
 * fields: a pending flag from Estatus, and a display date that prefers FechaUltima and falls back
 * to the preformatted Fecha text.
 */
namespace ObleNo.Application.Notifications;

public sealed class NotificationItem
{
    public long ID { get; set; }

    public DateTime FechaPrimera { get; set; }

    public DateTime FechaUltima { get; set; }

    public bool IsFiscalAlert { get; set; }

    /// <summary>
    /// The comparison ignores case, so "pendiente" also counts as pending; an empty Estatus gives
    /// false.
    /// </summary>
    public bool IsPending => Estatus.Equals("PENDIENTE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// While FechaUltima is still default(DateTime), the raw Fecha string is shown; otherwise it is
    /// converted to local time and formatted with the short date and time pattern of the current
    /// culture.
    /// </summary>
    public string DisplayDate =>
        FechaUltima != default ? FechaUltima.ToLocalTime().ToString("g") : Fecha;

    public string Titulo { get; set; } = "";

    public string Mensaje { get; set; } = "";

    public string Fecha { get; set; } = "";

    public string Estatus { get; set; } = "";

    public string RfcContribuyente { get; set; } = "";

    public string Tipo { get; set; } = "NOTIFICACION";

    public string Severidad { get; set; } = "INFO";

    public string Modulo { get; set; } = "ObleNo";

    public string Ruta { get; set; } = "";

    public string ContextoJson { get; set; } = "{}";

    public string ClaveDeduplicacion { get; set; } = "";

    public int Ocurrencias { get; set; } = 1;
}
