namespace ObleNo.Application.Cfdi;

public sealed record RelatedDocumentsFilter(string Direction = "", int Year = 0, int Month = 0, string Effect = "Todos");
public sealed record RelatedDocumentsRequest(
    string Mac, string RfcContribuyente, int Ejercicio, int Periodo,
    string TipoConsulta, IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.lstSATtipoDeComprobante> Tipo);
public sealed class RelatedDocumentsOptions
{
    private IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCfdiDocumentosRelacionadosP> _rows;
    public RelatedDocumentsOptions(IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCfdiDocumentosRelacionadosP> rows) => _rows = rows;
    /// <summary>
    /// Values are distinct and sorted with default comparisons, so they are case-sensitive.
    /// </summary>
    public IReadOnlyList<string> Directions => _rows.Select(x => x.Tipo).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Order().ToArray();
    /// <summary>
    /// Years of 0 or less are left out, so a Year of 0 never validates.
    /// </summary>
    public IReadOnlyList<int> Years(string direction) => _rows.Where(x => x.Tipo == direction && x.EjercicioCFDI > 0).Select(x => x.EjercicioCFDI).Distinct().Order().ToArray();
    /// <summary>
    /// Only periods 1 to 12 are offered. Other values in the rows are ignored.
    /// </summary>
    public IReadOnlyList<int> Months(RelatedDocumentsFilter filter) => _rows.Where(x => x.Tipo == filter.Direction && x.EjercicioCFDI == filter.Year && x.PeriodoCFDI is >= 1 and <= 12).Select(x => x.PeriodoCFDI).Distinct().Order().ToArray();
    public IReadOnlyList<string> Effects(RelatedDocumentsFilter filter) => _rows.Where(x => x.Tipo == filter.Direction && x.EjercicioCFDI == filter.Year && (filter.Month == 0 || x.PeriodoCFDI == filter.Month)).Select(x => x.TipoDeComprobante).Where(x => !string.IsNullOrWhiteSpace(x) && x != "Todos").Distinct().Order().ToArray();
    public void Validate(RelatedDocumentsFilter filter)
    {
        // Each check recomputes its list from the rows. The first mismatch throws a
        // WorkflowException carrying a message meant for the user.
        if (!Directions.Contains(filter.Direction) || !Years(filter.Direction).Contains(filter.Year))
            throw new Access.WorkflowException("Selecciona un tipo de consulta y ejercicio disponibles.");
        if (filter.Month != 0 && !Months(filter).Contains(filter.Month)) throw new Access.WorkflowException("Selecciona un período disponible.");
        // Effect is checked only when it names one specific type.
        if (filter.Effect != "Todos" && !Effects(filter).Contains(filter.Effect)) throw new Access.WorkflowException("Selecciona un tipo de comprobante disponible.");
    }
}
