/*
 * Card for one payment month with a header, a count table, a list of amounts and two actions. The
 * incident badge appears only when Incidents is above zero. Counts get the present or cancelled
 * class when non-zero and "muted" when zero. The buttons only raise Detail or Taxes with the month
 * number, and the parent decides what to open.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
public class PaymentMonthCard:ComponentBase{[Parameter][EditorRequired]public PaymentMonth Month{get;set;} = null!;[Parameter]public EventCallback<int> Detail{get;set;}[Parameter]public EventCallback<int> Taxes{get;set;}
protected override void BuildRenderTree(RenderTreeBuilder b){
b.OpenElement(0,"article");b.AddAttribute(1,"class","icon-card income-month payment-month");
b.OpenElement(2,"header");b.OpenElement(3,"div");
// "00" pads the month number, so 3 shows as "03".
b.OpenElement(4,"small");b.AddContent(5,"MES DEL PAGO · ");b.AddContent(6,Month.Number.ToString("00"));b.CloseElement();
b.OpenElement(7,"h2");b.AddContent(8,Month.Name);b.CloseElement();
b.CloseElement();
if(Month.Incidents>0){b.OpenElement(9,"span");b.AddAttribute(10,"class","ppd-incidence");b.AddContent(11,Month.Incidents);b.AddContent(12," incidencias");b.CloseElement();}
b.CloseElement();
// The header row is fixed markup written as raw HTML, not built element by element.
b.OpenElement(13,"table");b.AddAttribute(14,"class","payment-counts");b.AddMarkupContent(15,"<thead><tr><th>Comprobantes</th><th>Vigentes</th><th>Cancelados</th></tr></thead>");
b.OpenElement(16,"tbody");
b.OpenElement(17,"tr");b.AddMarkupContent(18,"<th>Pagos</th>");
// N0 uses the current culture with no decimals, for example 1234 becomes "1,234" under en-US.
b.OpenElement(19,"td");b.AddAttribute(20,"class",Month.Summary.Vigentes!=0?"income-present":"muted");b.AddContent(21,Month.Summary.Vigentes.ToString("N0"));b.CloseElement();
b.OpenElement(22,"td");b.AddAttribute(23,"class",Month.Summary.Cancelados!=0?"income-cancelled":"muted");b.AddContent(24,Month.Summary.Cancelados.ToString("N0"));b.CloseElement();
b.CloseElement();
b.OpenElement(25,"tr");b.AddMarkupContent(26,"<th>Ingresos relacionados</th>");
// The second row counts related income documents with the same current and cancelled rule as the
// payments row.
b.OpenElement(27,"td");b.AddAttribute(28,"class",Month.Summary.VigentesI!=0?"income-present":"muted");b.AddContent(29,Month.Summary.VigentesI.ToString("N0"));b.CloseElement();
b.OpenElement(30,"td");b.AddAttribute(31,"class",Month.Summary.CanceladosI!=0?"income-cancelled":"muted");b.AddContent(32,Month.Summary.CanceladosI.ToString("N0"));b.CloseElement();
b.CloseElement();
b.CloseElement();b.CloseElement();
b.OpenElement(33,"dl");b.AddAttribute(34,"class","income-figures payment-figures");
// Each figure is keyed by CampoOriginal, which must be unique within the month.
// GridValuePresentation.Css picks the class from the field and amount, and C2 formats the amount
// as currency in the current culture.
foreach(var line in Month.Figures){b.OpenElement(35,"div");b.SetKey(line.CampoOriginal);b.OpenElement(36,"dt");b.AddContent(37,line.Concepto);b.CloseElement();b.OpenElement(38,"dd");b.AddAttribute(39,"class",GridValuePresentation.Css(line.CampoOriginal,line.Importe));b.AddContent(40,line.Importe.ToString("C2"));b.CloseElement();b.CloseElement();}
b.CloseElement();
b.OpenElement(41,"footer");
// The lambda reads Month.Number at click time, so it always sends the number from the current
// parameter.
b.OpenComponent<IconButton>(42);b.AddComponentParameter(43,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Detail.InvokeAsync(Month.Number)));b.AddComponentParameter(44,"ChildContent",(RenderFragment)(c=>c.AddContent(45,"Ver integración")));b.CloseComponent();
b.OpenComponent<IconButton>(46);b.AddComponentParameter(47,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,()=>Taxes.InvokeAsync(Month.Number)));b.AddComponentParameter(48,"ChildContent",(RenderFragment)(c=>c.AddContent(49,"Desglose de impuestos")));b.CloseComponent();
b.CloseElement();
b.CloseElement();}}
