/*
 * Wraps the catalogs loaded for the income viewer, treating any null list as empty. It turns a
 * user's filter into a narrowed copy of those catalogs for the query request. Select checks the
 * year against this object's exercise list, so it must use options loaded for the same taxpayer.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Access;
namespace ObleNo.Application.Cfdi;
public sealed class IncomeOptions {
 private olstVisorSATIngresos data;
 public IncomeOptions(olstVisorSATIngresos data) { this.data=data; }
 public IReadOnlyList<oSATMetodoPago> Methods => data.lstSATMetodoPago ?? [];
 public IReadOnlyList<oSATFormaPago> Forms => data.lstSATFormaPago ?? [];
 public IReadOnlyList<oSATusoCFDI> Uses => data.lstSATusoCFDI ?? [];
 public IReadOnlyList<oSATRegimenFiscal> Regimes => data.lstSATRegimenFiscal ?? [];
 /// <summary>
 /// Keeps only years above zero for the given direction, with no duplicates, in ascending order.
 /// For example, entries 2023, 2022, 2023 and 0 give [2022, 2023].
 /// </summary>
 public IReadOnlyList<int> Years(string direction) => (data.lstEjercicioCFDI ?? []).Where(x=>x.Tipo==direction&&x.EjercicioCFDI>0).Select(x=>x.EjercicioCFDI).Distinct().Order().ToArray();
 public olstVisorSATIngresos Select(IncomeFilter filter) {
  if (filter.Direction is not ("Emitidos" or "Recibidos") || !Years(filter.Direction).Contains(filter.Year)) throw new WorkflowException("Selecciona tipo de consulta y ejercicio disponibles.");
  // A null or empty filter list keeps every catalog entry; otherwise only entries whose Filtro was
  // selected remain. The RFC list is empty when the text is blank or still equals the placeholder.
  return new olstVisorSATIngresos {
   lstSATMetodoPago=Methods.Where(x=>filter.Methods is not {Count:>0} || filter.Methods.Contains(x.Filtro)).ToList(),
   lstSATFormaPago=Forms.Where(x=>filter.Forms is not {Count:>0} || filter.Forms.Contains(x.Filtro)).ToList(),
   lstSATusoCFDI=Uses.Where(x=>filter.Uses is not {Count:>0} || filter.Uses.Contains(x.Filtro)).ToList(),
   lstSATRegimenFiscal=Regimes.Where(x=>filter.Regimes is not {Count:>0} || filter.Regimes.Contains(x.Filtro)).ToList(),
   lstVisorIngresosRfc=string.IsNullOrEmpty(filter.Rfc)||filter.Rfc=="Filtrar RFC…"?new():[new oVisorIngresosRfc{Rfc=filter.Rfc}]
  };
 }
}
