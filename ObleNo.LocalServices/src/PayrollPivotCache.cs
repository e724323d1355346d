/*
 * Turns the workbook's single pivot table into an empty one that rebuilds itself when opened, and
 * fills the summary sheet with plain cells that match its layout. The constructor clears cached
 * items and records and writes the cache definition at once. It keeps the pivot table definition
 * in memory. PopulateSummary must run afterwards: it writes the cells, sets the pivot's location
 * to the area they cover, and only then saves the pivot definition.
 */
using CalnoTia.Objetos.VisorSAT;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
namespace ObleNo.LocalServices{internal sealed class PayrollPivotCache{static readonly XNamespace Ns="http://schemas.openxmlformats.org/spreadsheetml/2006/main";readonly PivotTablePart pivotPart;readonly XDocument pivot;
/// <summary>
/// Each Single() call throws unless exactly one matching part or element exists. Every cache field
/// keeps only an empty sharedItems, so no old values survive.
/// </summary>
public PayrollPivotCache(WorkbookPart workbook,WorksheetPart summary){var cacheDefinitionPart=workbook.PivotTableCacheDefinitionParts.Single();var cacheDefinition=Read(cacheDefinitionPart);foreach(var f in cacheDefinition.Root!.Element(Ns+"cacheFields")!.Elements().ToArray())f.ReplaceNodes(new XElement(Ns+"sharedItems",new XAttribute("count",0)));
// With no records saved and refreshOnLoad set, the pivot is rebuilt from the source named
// "Integracion" when the file is opened. ReplaceAttributes removes any other source attributes.
cacheDefinition.Root.SetAttributeValue("recordCount",0);cacheDefinition.Root.SetAttributeValue("refreshOnLoad",1);cacheDefinition.Root.SetAttributeValue("saveData",0);cacheDefinition.Root.SetAttributeValue("enableRefresh",1);cacheDefinition.Root.SetAttributeValue("missingItemsLimit",0);cacheDefinition.Root.Descendants(Ns+"worksheetSource").Single().ReplaceAttributes(new XAttribute("name","Integracion"));Write(cacheDefinitionPart,cacheDefinition);
Write(cacheDefinitionPart.PivotTableCacheRecordsPart,new XDocument(new XElement(Ns+"pivotCacheRecords",new XAttribute("count",0))));pivotPart=summary.PivotTableParts.Single();pivot=Read(pivotPart);
// Removing items stops field entries from pointing into the cleared sharedItems. Fields on an axis
// lose their default subtotals.
foreach(var f in pivot.Root!.Element(Ns+"pivotFields")!.Elements()){f.Element(Ns+"items")?.Remove();if(f.Attribute("axis")!=null)f.SetAttributeValue("defaultSubtotal",0);}
// baseField and baseItem are removed because the item lists they refer to are gone.
pivot.Root.Element(Ns+"rowItems")?.Remove();pivot.Root.Element(Ns+"colItems")?.Remove();var data=pivot.Root.Element(Ns+"dataFields")!.Elements().Single();data.SetAttributeValue("baseField",null);data.SetAttributeValue("baseItem",null);}
public void PopulateSummary(SheetData data,IReadOnlyList<olstVisorSATNominasD> rows,uint headerStyle,uint bodyStyle,uint moneyStyle,CancellationToken ct){
// Rows from 8 down are rebuilt each time; rows 1 to 7 are kept.
foreach(var x in data.Elements<Row>().Where(x=>x.RowIndex!.Value>=8).ToArray())x.Remove();
var periods=rows.Select(x=>x.NominaPeriodoPago).Distinct().Order().ToArray();
// Strings are sorted with ordinal comparison, so the row order does not depend on culture.
var groups=rows.GroupBy(x=>(x.NominaEjercicioPago,x.Grupo,x.SubGrupo,x.ClaveSatTipo,x.NominaConcepto)).OrderBy(x=>x.Key.NominaEjercicioPago).ThenBy(x=>x.Key.Grupo,StringComparer.Ordinal).ThenBy(x=>x.Key.SubGrupo,StringComparer.Ordinal).ThenBy(x=>x.Key.ClaveSatTipo,StringComparer.Ordinal).ThenBy(x=>x.Key.NominaConcepto,StringComparer.Ordinal).ToArray();
data.Append(new Row(PayrollAnalyticalWriter.Cell("A8","Suma de Importe",headerStyle)){RowIndex=8});
var header=new Row{RowIndex=9};data.Append(header);
// Column indexes: 0 to 4 hold the labels, then one column per period, then the total. With 3
// periods the total is at index 8.
var headers=new List<object>{"Ejercicio de pago","Grupo","Subgrupo","Clave SAT","Concepto"};headers.AddRange(periods.Cast<object>());headers.Add("Total general");
for(int i=0;i<headers.Count;i++)header.Append(PayrollAnalyticalWriter.Cell(PayrollAnalyticalWriter.Letters(i)+"9",headers[i],headerStyle));
// Cancellation is checked once per group, before its row is written.
uint rowNumber=10;foreach(var g in groups){ct.ThrowIfCancellationRequested();var row=new Row{RowIndex=rowNumber};data.Append(row);
var labels=new object[]{g.Key.NominaEjercicioPago,g.Key.Grupo,g.Key.SubGrupo,g.Key.ClaveSatTipo,g.Key.NominaConcepto};
for(int i=0;i<labels.Length;i++)row.Append(PayrollAnalyticalWriter.Cell(PayrollAnalyticalWriter.Letters(i)+rowNumber,labels[i],bodyStyle));
var lookup=g.ToLookup(x=>x.NominaPeriodoPago);
// When a period has no rows in this group, the lookup is empty and the cell holds a zero sum, so
// every row has a cell in every column.
for(int i=0;i<periods.Length;i++)row.Append(PayrollAnalyticalWriter.Cell(PayrollAnalyticalWriter.Letters(i+5)+rowNumber,lookup[periods[i]].Sum(x=>x.Importe),moneyStyle));
row.Append(PayrollAnalyticalWriter.Cell(PayrollAnalyticalWriter.Letters(periods.Length+5)+rowNumber,g.Sum(x=>x.Importe),moneyStyle));
rowNumber++;}
// Only column A gets a label in the total row. With 2 groups, the total row is row 12.
var total=new Row{RowIndex=rowNumber};data.Append(total);total.Append(PayrollAnalyticalWriter.Cell("A"+rowNumber,"Total general",headerStyle));
var full=rows.ToLookup(x=>x.NominaPeriodoPago);
for(int i=0;i<periods.Length;i++)total.Append(PayrollAnalyticalWriter.Cell(PayrollAnalyticalWriter.Letters(i+5)+rowNumber,full[periods[i]].Sum(x=>x.Importe),moneyStyle));
total.Append(PayrollAnalyticalWriter.Cell(PayrollAnalyticalWriter.Letters(periods.Length+5)+rowNumber,rows.Sum(x=>x.Importe),moneyStyle));
// The range runs from row 8 to the total row. With no input rows it is A8 to Letters(5) on row 10.
pivot.Root!.Element(Ns+"location")!.SetAttributeValue("ref",$"A8:{PayrollAnalyticalWriter.Letters(periods.Length+5)}{rowNumber}");Write(pivotPart,pivot);}
/// <summary>
/// FileMode.Create replaces the whole content of the part.
/// </summary>
static XDocument Read(OpenXmlPart part){using var s=part.GetStream();return XDocument.Load(s);} static void Write(OpenXmlPart part,XDocument document){using var s=part.GetStream(System.IO.FileMode.Create,System.IO.FileAccess.Write);document.Save(s);}}}
