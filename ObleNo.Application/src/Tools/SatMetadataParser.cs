/*
 * Parses a tilde-delimited SAT metadata text file into a `SatMetadataDocument`. The header must
 * start with the twelve expected column names in order, compared case-insensitively after
 * trimming; extra trailing columns are allowed. Each later line becomes a `SatMetadataRow`, or is
 * counted as skipped when it is short or any field fails to parse. The direction, "Emitidos" or
 * "Recibidos", comes from comparing the taxpayer RFC against one issuer/receiver pair.
 * `WorkflowException` is thrown for an empty header, bad headers, no valid rows, or an RFC that
 * matches neither side of that pair.
 */
using System.Globalization;
using System.Text;
using ObleNo.Application.Access;
using ObleNo.Contracts;

namespace ObleNo.Application.Tools;

public static class SatMetadataParser
{
    private static readonly string[] ExpectedHeaders =
    {
        "Uuid", "RfcEmisor", "NombreEmisor", "RfcReceptor", "NombreReceptor",
        "RfcPac", "FechaEmision", "FechaCertificacionSat", "Monto",
        "EfectoComprobante", "Estatus", "FechaCancelacion"
    };

    public static async Task<SatMetadataDocument> ParseAsync(Stream stream, LocalFile file, string taxpayerRfc, CancellationToken ct)
    {
        // Detects a byte order mark, uses a 64 KB buffer, and leaves the stream open, so the
        // caller stays responsible for disposing it.
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 65536, true);

        var headerLine = await reader.ReadLineAsync(ct);

        if (string.IsNullOrWhiteSpace(headerLine))
        {
            throw new WorkflowException("El archivo de metadata está vacío.");
        }

        string[] headers = headerLine.Split('~');

        // The length test runs first, so the index lookup on headers never goes out of range.
        if (headers.Length < ExpectedHeaders.Length
            || ExpectedHeaders.Where((value, index) => !headers[index].Trim().Equals(value, StringComparison.OrdinalIgnoreCase)).Any())
        {
            throw new WorkflowException("El archivo no contiene los encabezados válidos de metadata del SAT.");
        }

        var rows = new List<SatMetadataRow>();
        int skipped = 0;

        while (await reader.ReadLineAsync(ct) is { } line)
        {
            ct.ThrowIfCancellationRequested();

            // Blank lines are ignored without being counted in skipped.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var values = line.Split('~');

            // Lines with fewer than twelve fields or any unparsable value are counted, not
            // reported individually; extra fields are ignored.
            if (values.Length < ExpectedHeaders.Length || !TryParse(values, out var row))
            {
                skipped++;
                continue;
            }

            rows.Add(row);
        }

        if (rows.Count == 0)
        {
            throw new WorkflowException("El archivo no contiene registros de metadata válidos.");
        }

        // Only the alphabetically first distinct pair decides the direction, and other rows are
        // not checked. For example, with pairs (AAA, XYZ) and (BBB, XYZ) and taxpayer XYZ, (AAA,
        // XYZ) is picked and gives "Recibidos".
        var owners = rows.Select(x => (Issuer: x.RfcEmisor, Receiver: x.RfcReceptor))
            .Distinct()
            .OrderBy(x => x.Issuer, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Receiver, StringComparer.OrdinalIgnoreCase)
            .First();

        // A taxpayer that is both issuer and receiver, or neither, leaves the direction empty,
        // which triggers the exception below.
        string direction =
            owners.Issuer.Equals(taxpayerRfc, StringComparison.OrdinalIgnoreCase)
            && !owners.Receiver.Equals(taxpayerRfc, StringComparison.OrdinalIgnoreCase)
                ? "Emitidos"
                : owners.Receiver.Equals(taxpayerRfc, StringComparison.OrdinalIgnoreCase)
                  && !owners.Issuer.Equals(taxpayerRfc, StringComparison.OrdinalIgnoreCase)
                    ? "Recibidos"
                    : "";
        if (direction.Length == 0)
        {
            throw new WorkflowException($"El archivo de metadata no corresponde al RFC {taxpayerRfc}.");
        }

        return new SatMetadataDocument(file, direction, rows, skipped);
    }

    private static bool TryParse(string[] values, out SatMetadataRow row)
    {
        // The out parameter must be assigned before any early false return, so an empty row is set
        // first.
        row = new SatMetadataRow();

        // All five parses must succeed. Dates need exactly "yyyy-MM-dd HH:mm:ss" with a 24-hour
        // clock. Amounts allow a sign and a decimal point but no thousands separators, so
        // "1234.50" parses and "1,234.50" fails. A blank cancellation date is replaced by
        // 1900-01-01 00:00:00, so rows without a cancellation still parse.
        if (!DateTime.TryParseExact(
                values[6], "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var emission)
            || !DateTime.TryParseExact(
                values[7], "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var certification)
            || !decimal.TryParse(
                values[8], NumberStyles.Number & ~NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out var amount)
            || !int.TryParse(
                values[10], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var status)
            || !DateTime.TryParseExact(
                string.IsNullOrWhiteSpace(values[11]) ? "1900-01-01 00:00:00" : values[11],
                "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var cancellation))
        {
            return false;
        }

        // Text fields are copied exactly as read, without trimming.
        row = new SatMetadataRow
        {
            UUID = values[0],
            RfcEmisor = values[1],
            NombreEmisor = values[2],
            RfcReceptor = values[3],
            NombreReceptor = values[4],
            RfcPac = values[5],
            FechaEmision = emission,
            FechaCertificacionSat = certification,
            Monto = amount,
            EfectoComprobante = values[9],
            Estatus = status,
            FechaCancelacion = cancellation
        };

        return true;
    }
}
