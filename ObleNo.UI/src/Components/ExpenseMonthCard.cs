/*
 * Adapts an ExpenseMonth to the shared FiscalMonthCard, passing its number, name, incidents,
 * figures and the vigentes and cancelados counts from Summary, and forwarding the Detail and Taxes
 * callbacks unchanged.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ObleNo.UI.Components;
/// <summary>Tarjeta mensual de egresos.</summary>
public class ExpenseMonthCard : ComponentBase {
 /// <summary>
 /// Must be supplied before rendering; the null! default only silences the nullable warning, and
 /// rendering without a month fails when Month.Number is read.
 /// </summary>
 [Parameter,EditorRequired] public ExpenseMonth Month {get;set;}=null!;
 [Parameter] public EventCallback<int> Detail {get;set;} [Parameter] public EventCallback<int> Taxes {get;set;}
 protected override void BuildRenderTree(RenderTreeBuilder builder){
  builder.OpenComponent<FiscalMonthCard>(0);
  builder.AddComponentParameter(1,"Number",Month.Number);builder.AddComponentParameter(2,"Name",Month.Name);builder.AddComponentParameter(3,"Incidents",Month.Incidents);
  builder.AddComponentParameter(4,"Vigentes",Month.Summary.Vigentes);builder.AddComponentParameter(5,"Cancelados",Month.Summary.Cancelados);builder.AddComponentParameter(6,"Figures",Month.Figures);
  builder.AddComponentParameter(7,"Detail",EventCallback.Factory.Create<int>(this,Detail));builder.AddComponentParameter(8,"Taxes",EventCallback.Factory.Create<int>(this,Taxes));
  builder.CloseComponent();
 }
}
