/*
 * Keeps one merged list of regular notifications and fiscal alerts for the session's selected
 * taxpayer and device, and changes their status on the server. LoadAsync takes a snapshot of the
 * session context and revision, queries both feeds, merges them newest first, and records which
 * account, device and RFC the list belongs to. EnsureLoadedAsync uses that record to skip reloads,
 * and SetStatusAsync uses it to refuse updates against a stale list. Reset clears the record.
 * LoadAsync, a successful SetStatusAsync and Reset all raise Changed.
 */
using System.Globalization;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Notifications;

public sealed class NotificationService(INotificationApiClient api, DesktopSession session)
{
    private IReadOnlyList<NotificationItem> items = [];
    private string loadedRfc = "";
    private string loadedAccount = "";
    private string loadedDevice = "";

    public IReadOnlyList<NotificationItem> Items => items;
    public int TotalCount => items.Count;
    public int PendingCount => items.Count(x => x.IsPending);
    public int ReadCount => TotalCount - PendingCount;
    public bool IsLoaded { get; private set; }
    public event Action? Changed;

    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        var rfc = session.SelectedTaxpayer?.Rfc;
        // A reload is skipped only when account and device match exactly and the RFC matches
        // ignoring case. With no taxpayer selected, the RFC comparison fails and LoadAsync throws.
        if (IsLoaded &&
            string.Equals(loadedAccount, session.Account, StringComparison.Ordinal) &&
            string.Equals(loadedDevice, session.DeviceId, StringComparison.Ordinal) &&
            string.Equals(loadedRfc, rfc, StringComparison.OrdinalIgnoreCase)) return;
        await LoadAsync(ct);
    }

    public async Task LoadAsync(CancellationToken ct)
    {
        var (deviceId, rfc, revision) = Context();
        var request = new NotificationQuery(deviceId, rfc);
        var reply = await api.QueryAsync(request, ct);
        // The revision is taken before the await and checked after it. A reply that arrives after
        // the session context has changed is dropped as a cancellation instead of being stored.
        Verify(revision, ct);
        if (reply.Exito != APISTATUS.OK)
            throw new WorkflowException(string.IsNullOrWhiteSpace(reply.Mensaje)
                ? "No se pudieron consultar las notificaciones."
                : reply.Mensaje);

        IReadOnlyList<NotificationItem> fiscalItems = [];
        // The fiscal feed is optional. Any failure other than cancellation leaves fiscalItems
        // empty, so regular notifications still load. Revision mismatches from Verify are
        // OperationCanceledException, so they still abort.
        try
        {
            var fiscalReply = await api.QueryFiscalAsync(request, ct);
            Verify(revision, ct);
            if (fiscalReply.Exito == APISTATUS.OK)
            {
                // Items are flagged here so that SetStatusAsync later sends them to the fiscal
                // endpoint.
                foreach (var item in fiscalReply.Dato ?? []) item.IsFiscalAlert = true;
                fiscalItems = fiscalReply.Dato ?? [];
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }

        // The sort key is FechaUltima when set, otherwise Fecha parsed. Items with neither parse
        // to MinValue and sink to the end. Equal dates order by ID, highest first.
        items = (reply.Dato ?? [])
            .Concat(fiscalItems)
            .OrderByDescending(x => x.FechaUltima == default ? ParseDate(x.Fecha) : x.FechaUltima)
            .ThenByDescending(x => x.ID)
            .ToArray();
        // State is written only after every await has succeeded, so a failed load keeps the
        // previous list and loaded flags.
        loadedRfc = rfc;
        loadedAccount = session.Account;
        loadedDevice = deviceId;
        IsLoaded = true;
        Changed?.Invoke();
    }

    public async Task SetStatusAsync(NotificationItem item, bool pending, CancellationToken ct)
        => await SetStatusAsync(item, pending ? "PENDIENTE" : "LEIDO", ct);

    public async Task SetStatusAsync(NotificationItem item, string status, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        var (deviceId, rfc, revision) = Context();
        // Updates are refused when the list was loaded for another account, device or RFC than the
        // current session.
        if (!IsLoaded ||
            !string.Equals(loadedAccount, session.Account, StringComparison.Ordinal) ||
            !string.Equals(loadedDevice, deviceId, StringComparison.Ordinal) ||
            !string.Equals(loadedRfc, rfc, StringComparison.OrdinalIgnoreCase))
            throw new WorkflowException("Actualiza las notificaciones del contribuyente actual.");
        // An item is identified by ID plus kind, because a notification and a fiscal alert can
        // share an ID.
        if (!items.Any(x => x.ID == item.ID && x.IsFiscalAlert == item.IsFiscalAlert))
            throw new WorkflowException("La notificación ya no pertenece a la lista actual.");

        // Input such as " leido " is normalized to "LEIDO" before validation.
        status = status.Trim().ToUpperInvariant();
        if (status is not ("PENDIENTE" or "LEIDO" or "ATENDIDA" or "DESCARTADA"))
            throw new ArgumentOutOfRangeException(nameof(status));
        // Regular notifications accept only PENDIENTE or LEIDO, so ATENDIDA or DESCARTADA become
        // LEIDO for them.
        if (!item.IsFiscalAlert && status is not ("PENDIENTE" or "LEIDO"))
            status = "LEIDO";
        var reply = item.IsFiscalAlert
            ? await api.UpdateFiscalAsync(new FiscalAlertStatusUpdate(deviceId, rfc, item.ID, status), ct)
            : await api.UpdateAsync(new NotificationUpdate(
                deviceId, item.ID, item.Titulo, item.Mensaje, item.Fecha, status, rfc), ct);
        Verify(revision, ct);
        if (reply.Exito != APISTATUS.OK)
            throw new WorkflowException(string.IsNullOrWhiteSpace(reply.Mensaje)
                ? "No se pudo actualizar la notificación."
                : reply.Mensaje);
        // The local status is changed on the passed instance only after the server confirms the
        // update.
        item.Estatus = status;
        Changed?.Invoke();
    }

    public void Reset()
    {
        items = [];
        loadedRfc = "";
        loadedAccount = "";
        loadedDevice = "";
        IsLoaded = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns a snapshot that Verify later compares against. It throws when no taxpayer is
    /// selected.
    /// </summary>
    private (string DeviceId, string Rfc, long Revision) Context()
    {
        session.RequireAccess();
        var deviceId = session.DeviceId;
        var rfc = session.SelectedTaxpayer?.Rfc ?? throw new WorkflowException("Selecciona un contribuyente.");
        return (deviceId, rfc, session.Revision);
    }

    private void Verify(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        // A changed revision is reported as a cancellation tied to ct, so callers handle it like a
        // user cancel.
        if (revision != session.Revision)
            throw new OperationCanceledException("El contexto cambió durante la consulta.", ct);
    }

    /// <summary>
    /// Tries es-MX first, so slash dates are read day first, then the invariant culture. Blank or
    /// unparseable input yields MinValue.
    /// </summary>
    private static DateTime ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return DateTime.MinValue;
        var styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                     DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;
        return DateTime.TryParse(value, CultureInfo.GetCultureInfo("es-MX"), styles, out var mx) ? mx :
            DateTime.TryParse(value, CultureInfo.InvariantCulture, styles, out var inv) ? inv : DateTime.MinValue;
    }
}
