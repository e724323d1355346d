/*
 * Runs a CFDI lookup for the session's selected taxpayer, either by one UUID or by a counterparty
 * RFC over a date range, and turns the API reply into one sorted list of display documents.
 * Context reads the taxpayer RFC and a revision snapshot before any API call. Verify runs after
 * each await, so a cancelled token, a failed access check or a changed session revision aborts
 * instead of returning results for an outdated context. BuildDocuments merges invoices and
 * payroll, using Direction and Effect to derive each document's labels, and invalid input surfaces
 * as WorkflowException.
 */
using System.Text.RegularExpressions;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Cfdi;

public sealed partial class CfdiExplorerService
{
    private ICfdiExplorerApiClient api;
    private DesktopSession session;

    public CfdiExplorerService(ICfdiExplorerApiClient api, DesktopSession session)
    {
        this.api = api;
        this.session = session;
    }

    /// <summary>
    /// The default range runs from January 1 of the current year through today.
    /// </summary>
    public Task<CfdiExplorerResult> SearchAsync(CfdiExplorerSearchMode mode, string text, CancellationToken ct) =>
        SearchAsync(mode, text, new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today, ct);

    public async Task<CfdiExplorerResult> SearchAsync(
        CfdiExplorerSearchMode mode,
        string text,
        DateTime from,
        DateTime to,
        CancellationToken ct)
    {
        // Context runs before input validation, so license and taxpayer errors come first; the
        // revision is kept for Verify to compare after the await.
        var (rfc, revision) = Context();
        // Whitespace-only text trims to empty and is rejected; the trimmed value is what the UUID
        // search sends.
        var query = text.Trim();
        if (query.Length == 0)
            throw new WorkflowException("Escribe un UUID o RFC para realizar la búsqueda.");
        // Only the date parts are compared, so the same day with different times passes; the range
        // is checked even in UUID mode, where it is not sent.
        if (from.Date > to.Date)
            throw new WorkflowException("La fecha inicial no puede ser posterior a la fecha final.");

        var uuidData = new CalnoTia.VisorCFDI.CfdiInfoFiscalUUIDResultado();
        var rfcData = new CalnoTia.VisorCFDI.HistorialRfcResultado();

        if (mode == CfdiExplorerSearchMode.Uuid)
        {
            var reply = await api.SearchFiscalUuidAsync(new UuidRequest(session.DeviceId, rfc, query), ct);
            // Checked right after the await: a session change during the call throws
            // OperationCanceledException rather than returning stale data.
            Verify(revision, ct);
            if (reply.Exito != APISTATUS.OK)
                throw new WorkflowException(string.IsNullOrWhiteSpace(reply.Mensaje)
                    ? "La API no pudo completar la búsqueda fiscal por UUID."
                    : reply.Mensaje);
            uuidData = reply.Dato ?? new CalnoTia.VisorCFDI.CfdiInfoFiscalUUIDResultado();
        }
        else if (mode == CfdiExplorerSearchMode.Rfc)
        {
            var normalized = NormalizeRfc(query);
            // The upper bound covers the whole last day: for any end day D it becomes D at
            // 23:59:59.9999999.
            var reply = await api.SearchRfcHistoryAsync(
                new CfdiHistoryRequest(
                    session.DeviceId,
                    rfc,
                    normalized,
                    from.Date,
                    to.Date.AddDays(1).AddTicks(-1)),
                ct);
            Verify(revision, ct);
            if (reply.Exito != APISTATUS.OK)
                throw new WorkflowException(string.IsNullOrWhiteSpace(reply.Mensaje)
                    ? "La API no pudo completar el historial fiscal por RFC."
                    : reply.Mensaje);
            rfcData = reply.Dato ?? new CalnoTia.VisorCFDI.HistorialRfcResultado();
            // The result reports the normalized RFC, e.g. "abc-010203 a1b" comes back as
            // "ABC010203A1B".
            query = normalized;
        }
        else
            throw new WorkflowException("Selecciona un tipo de búsqueda válido.");

        // Only Uuid or Rfc reach here, since any other mode threw above.
        var comprobantes = mode == CfdiExplorerSearchMode.Uuid ? uuidData.Comprobantes : rfcData.Comprobantes;
        var nominas = mode == CfdiExplorerSearchMode.Uuid ? uuidData.Nominas : rfcData.Nominas;
        var documents = BuildDocuments(comprobantes, nominas, rfc);
        // Relaciones and Saldos are filled only in RFC mode; UUID mode gets empty collections.
        return new CfdiExplorerResult
        {
            Mode = mode,
            Query = query,
            From = from.Date,
            To = to.Date,
            Comprobantes = comprobantes,
            Relaciones = mode == CfdiExplorerSearchMode.Rfc ? rfcData.Relaciones : [],
            Saldos = mode == CfdiExplorerSearchMode.Rfc ? rfcData.Saldos : [],
            Nominas = nominas,
            Documents = documents
        };
    }

    /// <summary>
    /// Entries with a blank UUID are dropped. The index in each id counts positions after that
    /// filter, so repeated UUIDs still get distinct ids: two invoice rows with UUID U become
    /// "F|U|0" and "F|U|1".
    /// </summary>
    private static IReadOnlyList<CfdiExplorerDocument> BuildDocuments(
        IReadOnlyList<CalnoTia.VisorCFDI.HistorialRfcComprobante> comprobantes,
        IReadOnlyList<CalnoTia.VisorCFDI.HistorialRfcNomina> nominas,
        string taxpayerRfc)
    {
        var invoices = comprobantes
            .Where(x => !string.IsNullOrWhiteSpace(x.UUID))
            .Select((x, index) => new CfdiExplorerDocument(
                $"F|{x.UUID}|{index}",
                CfdiExplorerDocumentKind.Comprobante,
                x.UUID,
                Direction(x.EmisorRFC, x.ReceptorRFC, taxpayerRfc, x.Vinculo, x.Origen),
                Effect(x.TipoDeComprobante),
                x.FechaCFDI,
                x.EjercicioCFDI,
                x.PeriodoCFDI,
                x.DiaCFDI,
                x.Serie,
                x.Folio,
                x.EmisorRFC,
                x.EmisorNombre,
                x.ReceptorRFC,
                x.ReceptorNombre,
                x.EstadoComprobante,
                x.Moneda,
                x.SubTotal,
                x.Descuento,
                x.Total,
                x.RiesgoFiscal,
                Comprobante: x,
                Nomina: null,
                Concepts: x.Conceptos));
        // Payroll has no link hint for Direction, a fixed effect "N", no risk text and no
        // concepts.
        var payroll = nominas
            .Where(x => !string.IsNullOrWhiteSpace(x.UUID))
            .Select((x, index) => new CfdiExplorerDocument(
                $"N|{x.UUID}|{index}",
                CfdiExplorerDocumentKind.Nomina,
                x.UUID,
                Direction(x.EmisorRFC, x.ReceptorRFC, taxpayerRfc, "", x.Origen),
                "N",
                x.FechaCFDI,
                x.EjercicioCFDI,
                x.PeriodoCFDI,
                x.DiaCFDI,
                x.Serie,
                x.Folio,
                x.EmisorRFC,
                x.EmisorNombre,
                x.ReceptorRFC,
                x.ReceptorNombre,
                x.EstadoComprobante,
                x.Moneda,
                x.Subtotal,
                x.Descuento,
                x.Total,
                "",
                Comprobante: null,
                Nomina: x,
                Concepts: ""));
        // Newest first by year, month and day, then UUID ascending ignoring case; LINQ ordering is
        // stable, so full ties keep invoices ahead of payroll.
        return invoices.Concat(payroll)
            .OrderByDescending(x => x.Year)
            .ThenByDescending(x => x.Month)
            .ThenByDescending(x => x.Day)
            .ThenBy(x => x.Uuid, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Hyphens and spaces are removed and letters uppercased before matching, so "abc-010203-a1b"
    /// passes as "ABC010203A1B"; the pattern allows 12 or 13 characters.
    /// </summary>
    private static string NormalizeRfc(string query)
    {
        var value = query.Replace("-", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .ToUpperInvariant();
        if (!RfcPattern().IsMatch(value))
            throw new WorkflowException("Escribe un RFC válido de 12 o 13 caracteres.");
        return value;
    }

    /// <summary>
    /// The taxpayer as issuer is checked first, so a CFDI issued to itself counts as "Emitidos".
    /// Otherwise the hints are joined and searched by substring, e.g. origin "Proveedor" gives
    /// "Recibidos"; with no matching hint the result is "Recibidos".
    /// </summary>
    private static string Direction(
        string issuer,
        string receiver,
        string taxpayer,
        params string[] hints)
    {
        if (issuer.Equals(taxpayer, StringComparison.OrdinalIgnoreCase))
            return "Emitidos";
        if (receiver.Equals(taxpayer, StringComparison.OrdinalIgnoreCase))
            return "Recibidos";

        var combined = string.Join(' ', hints);
        if (combined.Contains("emit", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("cliente", StringComparison.OrdinalIgnoreCase))
            return "Emitidos";
        if (combined.Contains("recib", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("proveedor", StringComparison.OrdinalIgnoreCase))
            return "Recibidos";
        return "Recibidos";
    }

    /// <summary>
    /// A one-character value is only uppercased ("i" gives "I"); longer text maps by substring in
    /// the order shown ("Ingreso" gives "I"), and unrecognized text is returned trimmed.
    /// </summary>
    private static string Effect(string value)
    {
        var clean = value.Trim();
        if (clean.Length == 1)
            return clean.ToUpperInvariant();
        if (clean.Contains("ingreso", StringComparison.OrdinalIgnoreCase)) return "I";
        if (clean.Contains("egreso", StringComparison.OrdinalIgnoreCase)) return "E";
        if (clean.Contains("pago", StringComparison.OrdinalIgnoreCase)) return "P";
        if (clean.Contains("nómina", StringComparison.OrdinalIgnoreCase)
            || clean.Contains("nomina", StringComparison.OrdinalIgnoreCase))
            return "N";
        return clean;
    }

    /// <summary>
    /// Throws WorkflowException when no taxpayer is selected; the returned revision is the snapshot
    /// Verify compares against.
    /// </summary>
    private (string Rfc, long Revision) Context()
    {
        LicenseAccessPolicy.RequireCloud(session, "Explorador CFDI");
        var rfc = session.SelectedTaxpayer?.Rfc
                  ?? throw new WorkflowException("Selecciona un contribuyente de tu catálogo para continuar.");
        return (rfc, session.Revision);
    }

    /// <summary>
    /// Cancellation is checked first, then access, then the revision; a revision change is raised
    /// as a cancellation carrying ct, not as a WorkflowException.
    /// </summary>
    private void Verify(long revision, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        session.RequireAccess();
        if (revision != session.Revision)
            throw new OperationCanceledException("El contexto de la búsqueda cambió.", ct);
    }

    /// <summary>
    /// The pattern accepts only uppercase letters, which is why NormalizeRfc uppercases first.
    /// </summary>
    [GeneratedRegex(
        "^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex RfcPattern();
}
