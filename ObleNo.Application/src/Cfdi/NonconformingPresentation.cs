/*
 * Derives dashboard indicators and the category choices from the non-conforming rows returned by
 * the API.
 */
using CalnoTia.Objetos.VisorCFDIIntegraciones;
namespace ObleNo.Application.Cfdi;
public static class NonconformingPresentation {
 /// <summary>
 /// Distinct CFDI count skips blank UUIDs and ignores case, so it can be lower than Registros. Risk
 /// descriptions compare exactly.
 /// </summary>
 public static IReadOnlyList<DashboardKpi> Summary(IReadOnlyList<oVisorCFDINoConformesGuiaSATR> rows)=>[
  new("Registros",rows.Count,"N0","coral","Hallazgos devueltos por la API"),
  new("CFDI distintos",rows.Select(x=>x.UUID).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),"N0","primary","Un CFDI puede tener varios hallazgos"),
  new("Categorías",Categories(rows).Count,"N0","violet","Clasificación original del backend"),
  new("Riesgos descritos",rows.Select(x=>x.RiesgoFiscal).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().Count(),"N0","expense","Descripciones diferentes en la consulta")];
 public static IReadOnlyList<string> Categories(IReadOnlyList<oVisorCFDINoConformesGuiaSATR> rows)=>rows.Select(x=>x.Categoria).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().Order().ToArray();
 /// <summary>
 /// An empty category returns the input unchanged; otherwise rows must match Categoria exactly,
 /// with case sensitivity.
 /// </summary>
 public static IReadOnlyList<oVisorCFDINoConformesGuiaSATR> Filter(IReadOnlyList<oVisorCFDINoConformesGuiaSATR> rows,string category)=>category.Length==0?rows:rows.Where(x=>x.Categoria==category).ToArray();
}
