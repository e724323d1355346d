/*
 * Downloads missing CFDI XML files for every taxpayer in the session, first from the "Facturas"
 * portal and then from "Retenciones". For each taxpayer it asks the API for pending entries and
 * groups them by taxpayer, query type, year, period and voucher type. It asks the local store
 * which entries of each group are missing, downloads those as a zip and stores them. A snapshot of
 * the session taken at the start drives the loops, and if the session revision changes the run is
 * aborted as a cancellation.
 */
using ObleNo.Application.Access;

namespace ObleNo.Application.Tools;

public sealed record XmlSyncResult(int Taxpayers, int Pending, int Downloaded, int Groups);

public sealed class XmlSynchronizationService
{
    private readonly IXmlSynchronizationApiClient api;
    private readonly IXmlSynchronizationStore store;
    private readonly DesktopSession session;

    public XmlSynchronizationService(
        IXmlSynchronizationApiClient api,
        IXmlSynchronizationStore store,
        DesktopSession session)
    {
        this.api = api;
        this.store = store;
        this.session = session;
    }

    public async Task<XmlSyncResult> SynchronizeAsync(
        IProgress<XmlSyncProgress>? progress,
        CancellationToken ct)
    {
        var context = Context();
        int pendingCount = 0;
        int downloadedCount = 0;
        int groupCount = 0;

        // The outer loop is the portal, so each taxpayer is visited once per portal. With 2
        // taxpayers that gives 4 pending queries, yet the result still reports Taxpayers = 2.
        foreach (var portal in new[] { "Facturas", "Retenciones" })
        {
            foreach (var taxpayer in context.Taxpayers)
            {
                ct.ThrowIfCancellationRequested();
                ValidateContext(context.Revision, ct);
                progress?.Report(new XmlSyncProgress(
                    taxpayer.Rfc, taxpayer.Name, portal, "Consultando pendientes", 0, 0));

                var pending = await api.PendingAsync(taxpayer.Rfc, context.Mac, portal, ct);
                // A zero Exito aborts the run only when it carries a message. A failure with a
                // blank message goes on and reads lstXml.
                if (pending.Exito == 0 && !string.IsNullOrWhiteSpace(pending.Mensaje))
                {
                    throw new WorkflowException(pending.Mensaje);
                }

                int taxpayerPending = 0;
                int taxpayerDownloaded = 0;
                // Entries with a blank UUID are dropped, and the groups are processed oldest year
                // and period first.
                var groups = pending.lstXml
                    .Where(x => !string.IsNullOrWhiteSpace(x.UUID))
                    .GroupBy(x => new
                    {
                        x.RfcContribuyente,
                        x.TipoConsulta,
                        x.EjercicioCFDI,
                        x.PeriodoCFDI,
                        x.TipoDeComprobante
                    })
                    .OrderBy(x => x.Key.EjercicioCFDI)
                    .ThenBy(x => x.Key.PeriodoCFDI)
                    .ToArray();

                foreach (var group in groups)
                {
                    var missing = await store.MissingAsync(portal, group.ToArray(), ct);
                    // Groups that the store already holds in full add nothing to the pending,
                    // group or download counts.
                    if (missing.Count == 0)
                    {
                        continue;
                    }

                    taxpayerPending += missing.Count;
                    pendingCount += missing.Count;
                    groupCount++;
                    progress?.Report(new XmlSyncProgress(
                        taxpayer.Rfc, taxpayer.Name, portal, "Descargando XML",
                        taxpayerPending, taxpayerDownloaded));

                    var download = await api.DownloadAsync(portal, new XmlDownloadBatch
                    {
                        MAC = context.Mac,
                        lstXml = missing.ToList()
                    }, ct);
                    // A download is accepted only when Exito is exactly 1 and the zip is
                    // non-empty. Otherwise the server message is used, or a message naming the
                    // portal and RFC.
                    if (download.Exito != 1 || download.ZipXml.Length == 0)
                    {
                        throw new WorkflowException(
                            string.IsNullOrWhiteSpace(download.Mensaje)
                                ? $"No fue posible descargar el paquete de {portal.ToLowerInvariant()} para {taxpayer.Rfc}."
                                : download.Mensaje);
                    }

                    // Downloaded totals use the count the store reports, which can differ from the
                    // number requested.
                    int stored = await store.StoreAsync(portal, missing, download.ZipXml, ct);
                    taxpayerDownloaded += stored;
                    downloadedCount += stored;
                }

                progress?.Report(new XmlSyncProgress(
                    taxpayer.Rfc, taxpayer.Name, portal,
                    taxpayerPending == 0 ? "Sin pendientes" : "Sincronización concluida",
                    taxpayerPending, taxpayerDownloaded));
            }
        }

        // One last revision check, so a catalog change during the final download still voids the
        // result.
        ValidateContext(context.Revision, ct);
        return new XmlSyncResult(context.Taxpayers.Count, pendingCount, downloadedCount, groupCount);
    }

    /// <summary>
    /// Only Cloud and Demo licenses may synchronize. The taxpayer list is copied into an array, so
    /// later catalog updates do not change the loop, and the device id is carried as the MAC sent
    /// to the API.
    /// </summary>
    private SyncContext Context()
    {
        session.RequireAccess();
        if (session.LicenseType is not ("Cloud" or "Demo"))
        {
            throw new WorkflowException("Sincronización XML requiere una licencia Cloud o Demo.");
        }
        if (session.Taxpayers.Count == 0)
        {
            throw new WorkflowException("Tu cuenta no tiene contribuyentes para sincronizar.");
        }

        return new SyncContext(
            session.DeviceId,
            session.Revision,
            session.Taxpayers.ToArray());
    }

    /// <summary>
    /// A revision change is raised as OperationCanceledException rather than a workflow error, so
    /// callers handle it like a user cancellation.
    /// </summary>
    private void ValidateContext(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (session.Revision != revision)
        {
            throw new OperationCanceledException(ct);
        }
    }

    private sealed record SyncContext(
        string Mac,
        long Revision,
        IReadOnlyList<Taxpayer> Taxpayers);
}
