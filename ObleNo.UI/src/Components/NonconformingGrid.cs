/*
 * Shows the nonconforming CFDI rows passed in by the parent, with a category filter that works
 * only on the loaded data and an inline explorer drawer. When a new Rows list arrives,
 * OnParametersSet clears the selected category, rebuilds the category options and shows every row.
 * Picking a category narrows the visible list through NonconformingPresentation.Filter without
 * running a new query. The export button always sends the full Rows list, not the filtered subset,
 * through the injected report service inside RunAsync.
 */
using CalnoTia.Objetos;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.VisorCFDI;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
/// <summary>
/// previous keeps the last Rows reference seen. visible feeds the drawer, and category holds the
/// current selection, where "" means all categories.
/// </summary>
public class NonconformingGrid:WorkflowComponent{[Inject]GridReportService Reports{get;set;}=null!;[Parameter]public IReadOnlyList<oVisorCFDINoConformesGuiaSATR> Rows{get;set;}=Array.Empty<oVisorCFDINoConformesGuiaSATR>();[Parameter]public string Direction{get;set;}="";[Parameter]public string ReportTitle{get;set;}="CFDI no conformes";IReadOnlyList<oVisorCFDINoConformesGuiaSATR>? previous;IReadOnlyList<oVisorCFDINoConformesGuiaSATR> visible=Array.Empty<oVisorCFDINoConformesGuiaSATR>();IReadOnlyList<string> categories=Array.Empty<string>();string category="";
protected override void BuildRenderTree(RenderTreeBuilder b){
b.OpenComponent<WorkflowFeedback>(0);b.AddComponentParameter(1,"Error",Error);b.AddComponentParameter(2,"Notice",Notice);b.AddComponentParameter(3,"Busy",Busy);b.CloseComponent();
b.OpenElement(4,"div");b.AddAttribute(5,"class","dashboard-filter-strip");
b.OpenElement(6,"label");b.AddAttribute(7,"class","icon-field");b.AddContent(8,"Categoría del hallazgo");
b.OpenElement(9,"select");b.AddAttribute(10,"aria-label","Categoría de no conformes");b.AddAttribute(11,"value",category);b.AddAttribute(12,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,CategoryChanged));
// This option has an empty value, so CategoryChanged receives "" and passes it to Filter as the
// all-categories case.
b.OpenElement(13,"option");b.AddAttribute(14,"value");b.AddContent(15,"Todas");b.CloseElement();
// Each name is used as a sibling key, so names must be unique, because Blazor rejects duplicate
// keys.
foreach(var name in categories){b.OpenElement(16,"option");b.SetKey(name);b.AddAttribute(17,"value",name);b.AddContent(18,name);b.CloseElement();}
b.CloseElement();b.CloseElement();
// Shows filtered against total, for example "3 de 10" once a category leaves 3 of 10 rows.
b.OpenElement(19,"span");b.AddAttribute(20,"class","muted");b.AddContent(21,visible.Count);b.AddContent(22," de ");b.AddContent(23,Rows.Count);b.AddContent(24," registros · filtro local");b.CloseElement();
b.OpenComponent<IconButton>(25);b.AddComponentParameter(26,"Disabled",Busy||Rows.Count==0);b.AddComponentParameter(27,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,ExportAll));b.AddComponentParameter(28,"ChildContent",(RenderFragment)(c=>c.AddContent(29,"Exportar consulta completa")));b.CloseComponent();
b.CloseElement();
b.OpenComponent<FiscalDocumentExplorerDrawer<oVisorCFDINoConformesGuiaSATR>>(30);b.AddComponentParameter(31,"Items",visible);b.AddComponentParameter(32,"Title",ReportTitle);b.AddComponentParameter(33,"Document",(Func<oVisorCFDINoConformesGuiaSATR,oVisorCfdiCancelados>)Document);b.AddComponentParameter(34,"Inline",true);
b.AddComponentParameter(35,"PreviewContent",(RenderFragment<oVisorCFDINoConformesGuiaSATR>)(item=>c=>{c.OpenElement(36,"section");c.AddAttribute(37,"class","document-preview-section nonconforming-preview");c.OpenElement(38,"h4");c.AddContent(39,item.Categoria);c.CloseElement();c.OpenElement(40,"p");c.AddAttribute(41,"class","nonconforming-risk");c.AddContent(42,item.RiesgoFiscal);c.CloseElement();c.CloseElement();}));
b.CloseComponent();}
/// <summary>
/// The reset depends on reference identity. A new list instance resets the filter even if its
/// contents are equal. Passing the same instance again keeps the user's category, even if that list
/// was changed in place.
/// </summary>
protected override void OnParametersSet(){if(ReferenceEquals(previous,Rows))return;previous=Rows;category="";categories=NonconformingPresentation.Categories(Rows);visible=Rows;}
/// <summary>
/// A null event value becomes "", which is the all-categories value.
/// </summary>
void CategoryChanged(ChangeEventArgs e){category=e.Value?.ToString()??"";visible=NonconformingPresentation.Filter(Rows,category);}
/// <summary>
/// Direction is read when the drawer asks for a document, so it uses the current parameter value.
/// </summary>
oVisorCfdiCancelados Document(oVisorCFDINoConformesGuiaSATR row)=>NonconformingService.Document(row,Direction);
/// <summary>
/// The field list is built by reflection from every public property name of the row type.
/// </summary>
Task ExportAll()=>Save(Rows,typeof(oVisorCFDINoConformesGuiaSATR).GetProperties().Select(x=>x.Name).ToArray());
/// <summary>
/// A null path means the export was cancelled, and the notice says so.
/// </summary>
Task Save(IReadOnlyList<oVisorCFDINoConformesGuiaSATR> data,IReadOnlyList<string> fields)=>RunAsync(async()=>{var path=await Reports.ExportAsync(data,fields,ReportTitle,Lifetime.Token);Notice=path is null?"Exportación cancelada.":"Reporte guardado en "+path;});}
