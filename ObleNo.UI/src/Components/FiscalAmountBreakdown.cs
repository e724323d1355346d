/*
 * Shows fiscal amount lines in a FiscalDetailGrid with a checkbox, checked by default, that hides
 * lines whose Importe is zero. The filtered list is cached in visible and rebuilt when the
 * checkbox changes or a different Items instance arrives.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;
/// <summary>Desglose con control consistente de importes cero.</summary>
public class FiscalAmountBreakdown : ComponentBase {
 [Parameter] public IReadOnlyList<FiscalAmountLine> Items {get;set;}=System.Array.Empty<FiscalAmountLine>();
 [Parameter] public string Title {get;set;}="Desglose fiscal";
 private IReadOnlyList<FiscalAmountLine> visible=System.Array.Empty<FiscalAmountLine>();
 private IReadOnlyList<FiscalAmountLine>? previous;
 private bool filtered=true;
 /// <summary>
 /// The setter rebuilds visible at once, so the binder's assignment alone updates what the next
 /// render shows.
 /// </summary>
 private bool onlyValues{get=>filtered;set{filtered=value;Filter();}}
 protected override void BuildRenderTree(RenderTreeBuilder builder){
  builder.OpenElement(0,"div");builder.AddAttribute(1,"class","status-actions");
  builder.OpenElement(2,"label");
  builder.OpenElement(3,"input");builder.AddAttribute(4,"type","checkbox");builder.AddAttribute(5,"checked",BindConverter.FormatValue(onlyValues,culture:null));
  builder.AddAttribute(6,"onchange",EventCallback.Factory.CreateBinder(this,value=>onlyValues=value,onlyValues,culture:null));
  builder.SetUpdatesAttributeName("checked");builder.CloseElement();
  builder.AddContent(7," Solo conceptos con valores");
  builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(8,"\n");
  builder.OpenComponent<FiscalDetailGrid<FiscalAmountLine>>(9);builder.AddComponentParameter(10,"Items",visible);builder.AddComponentParameter(11,"Title",Title);builder.CloseComponent();
 }
 /// <summary>
 /// Compares by reference: only a different list instance triggers refiltering, and passing the
 /// same instance again keeps the cached result.
 /// </summary>
 protected override void OnParametersSet(){if(ReferenceEquals(previous,Items))return;previous=Items;Filter();}
 /// <summary>
 /// Uses an exact decimal comparison, so 0m and 0.00m are hidden while 0.01m and negative amounts
 /// stay; when unfiltered, visible is Items itself.
 /// </summary>
 private void Filter()=>visible=filtered?Items.Where(static x=>x.Importe!=0m).ToArray():Items;
}
