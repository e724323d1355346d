/*
 * Turns DIOT rows into the bytes of a pipe-delimited text file. Rows are grouped by a party key
 * made of eight text fields, and the groups are sorted ordinally. Each group becomes one line
 * whose amount columns are the sums over that group's rows. Lines are joined with CRLF and encoded
 * as UTF-8 without a byte order mark.
 */
using ObleNo.Application.Access;
using ObleNo.Contracts;
using System.Globalization;
using System.Text;

namespace ObleNo.Application.Cfdi;

public sealed class DiotTextWriter
{
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public byte[] Write(IReadOnlyList<DiotRow> rows, CancellationToken ct)
    {
        // An empty input is rejected here instead of producing an empty file.
        if (rows.Count == 0)
            throw new WorkflowException("No hay operaciones DIOT para generar el archivo TXT.");

        // Grouping uses record equality over all eight key strings, so rows that differ only in,
        // say, FiscalEffects end up on separate lines. Sorting looks at four of those strings, and
        // groups tied on all four keep their first-appearance order because OrderBy is stable.
        string[] lines = rows
            .GroupBy(PartyKey.From)
            .OrderBy(group => group.Key.ThirdPartyType, StringComparer.Ordinal)
            .ThenBy(group => group.Key.OperationType, StringComparer.Ordinal)
            .ThenBy(group => group.Key.Rfc, StringComparer.Ordinal)
            .ThenBy(group => group.Key.FiscalId, StringComparer.Ordinal)
            .Select(group => CreateLine(group.Key, group, ct))
            .ToArray();

        // Separators go only between lines, so the file has no trailing CRLF.
        return Utf8WithoutBom.GetBytes(string.Join("\r\n", lines));
    }

    /// <summary>
    /// Write calls this once per group, and it checks for cancellation before building each line.
    /// </summary>
    private static string CreateLine(PartyKey key, IEnumerable<DiotRow> rows, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The group is copied to an array unless it already is a read-only collection, so the many
        // Sum calls below don't enumerate it again.
        IReadOnlyCollection<DiotRow> materialized = rows as IReadOnlyCollection<DiotRow> ?? rows.ToArray();
        // The field order is the column order: seven party fields, then the summed amounts, then
        // FiscalEffects last.
        string[] fields =
        [
            Text(key.ThirdPartyType), Text(key.OperationType), Text(key.Rfc), Text(key.FiscalId), Text(key.ForeignName), Text(key.Country), Text(key.FiscalJurisdiction),
            Amount(materialized.Sum(x => x.VA_ActosPagadosFronteraNorte)), Amount(materialized.Sum(x => x.VA_DevDescBonFronteraNorte)),
            Amount(materialized.Sum(x => x.VA_ActosPagadosFronteraSur)), Amount(materialized.Sum(x => x.VA_DevDescBonFronteraSur)),
            Amount(materialized.Sum(x => x.VA_Base16)), Amount(materialized.Sum(x => x.VA_DevDescBon16)),
            Amount(materialized.Sum(x => x.VA_Import16)), Amount(materialized.Sum(x => x.VA_DevDescBonImpor16)),
            Amount(materialized.Sum(x => x.VA_ImporIntang16)), Amount(materialized.Sum(x => x.VA_DevDescBonImporIntang16)),
            Amount(materialized.Sum(x => x.SA_FronteraNorte8)), Amount(materialized.Sum(x => x.SA_FronteraNorteProporcion8)),
            Amount(materialized.Sum(x => x.SA_FonteraSur8)), Amount(materialized.Sum(x => x.SA_FonteraSurProporcion8)),
            Amount(materialized.Sum(x => x.SA_IVA16)), Amount(materialized.Sum(x => x.SA_IVAProporcion16)),
            Amount(materialized.Sum(x => x.SA_IVAImportTang16)), Amount(materialized.Sum(x => x.SA_IVAImportTangProporcion16)),
            Amount(materialized.Sum(x => x.SA_IVAImportIntang16)), Amount(materialized.Sum(x => x.SA_IVAImportIntangProporcion16)),
            Amount(materialized.Sum(x => x.NA_ProporcionFronteraNorte)), Amount(materialized.Sum(x => x.NA_NocumpleRequisitosFronteraNorte)),
            Amount(materialized.Sum(x => x.NA_PorActExentasActFronteraNorte)), Amount(materialized.Sum(x => x.NA_PorActNoObjetoFronteraNorte)),
            Amount(materialized.Sum(x => x.NA_ProporcionFronteraSur)), Amount(materialized.Sum(x => x.NA_NoCumpleRequisitosFronteraSur)),
            Amount(materialized.Sum(x => x.NA_PorActExentasActFronteraSur)), Amount(materialized.Sum(x => x.NA_PorActNoObjetoFronteraSur)),
            Amount(materialized.Sum(x => x.NA_Proporción16)), Amount(materialized.Sum(x => x.NA_NoCumpleRequisitos16)),
            Amount(materialized.Sum(x => x.NA_PorActExentasActPag16)), Amount(materialized.Sum(x => x.NA_ActNoObjetoActPag16)),
            Amount(materialized.Sum(x => x.NA_ProporciónActImportacionADUANATang16)), Amount(materialized.Sum(x => x.NA_NoCumpleRequisitosImportaciónADUANATang16)),
            Amount(materialized.Sum(x => x.NA_ActExentasImportaciónADUANATang16)), Amount(materialized.Sum(x => x.NA_ActNoObjetoImportacionADUANATangs16)),
            Amount(materialized.Sum(x => x.NA_ProporcionActImportBienesIntang16)), Amount(materialized.Sum(x => x.NA_NoCumpleRequisitoActImportacionBienesIntang16)),
            Amount(materialized.Sum(x => x.NA_ActExentasActImportBienesIntang16)), Amount(materialized.Sum(x => x.NA_NoObjetoActImportBienesIntang16)),
            Amount(materialized.Sum(x => x.DA_IVARetenido)), Amount(materialized.Sum(x => x.DA_ACTImportExentos)),
            Amount(materialized.Sum(x => x.DA_Exentos)), Amount(materialized.Sum(x => x.DA_Base0)),
            Amount(materialized.Sum(x => x.DA_NoObjetoNacional)), Amount(materialized.Sum(x => x.DA_NoObjetoSinEstablecNacional)),
            Text(key.FiscalEffects)
        ];
        return string.Join('|', fields);
    }

    /// <summary>
    /// Only an exact zero becomes an empty column. Other values round to whole units with halves
    /// away from zero, so 12.5 becomes "13" and -12.5 becomes "-13". A sum of 0.4 is not zero, so
    /// it prints "0".
    /// </summary>
    private static string Amount(decimal value) =>
        value == 0 ? string.Empty : decimal.Round(value, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or blank input gives an empty column. Pipes and line breaks become spaces so a value
    /// can't add columns or lines, so " A|B\r\n" becomes "A B".
    /// </summary>
    private static string Text(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// The eight members map one-to-one onto DiotRow's DT_ and DA_ columns, and their value
    /// equality decides which rows share a line.
    /// </summary>
    private sealed record PartyKey(string ThirdPartyType, string OperationType, string Rfc, string FiscalId, string ForeignName, string Country, string FiscalJurisdiction, string FiscalEffects)
    {
        public static PartyKey From(DiotRow row) =>
            new(row.DT_TipoTercero, row.DT_TipoOperacion, row.DT_RFC, row.DT_IdFiscal,
                row.DT_NombreExtranjero, row.DT_Pais, row.DT_LugarJurisdiccionFiscal, row.DA_EfectosFiscales);
    }
}
