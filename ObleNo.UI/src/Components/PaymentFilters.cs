/*
 * Payment filter bar that keeps no filter of its own. Every control reads the Filter parameter,
 * and each change raises Changed with a copy made by `with`, so the parent must store that copy
 * and pass it back. Changing the direction resets year and period to 0, and changing the year
 * resets the period. This keeps the year list from Options.Years and the chosen month consistent.
 * A null multi-select selection in Filter is shown as every option selected. Consult stays
 * disabled while busy or until a year is chosen.
 */
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace ObleNo.UI.Components;
/// <summary>
/// These three fields cache the distinct Filtro values from Options and feed the three
/// multi-selects.
/// </summary>
public class PaymentFilters:ComponentBase{[Parameter]public PaymentFilter Filter{get;set;}=new("",0,"",null,null,null,0);[Parameter]public PaymentOptions Options{get;set;}=new(new olstVisorSATPagos());[Parameter]public bool Busy{get;set;}[Parameter]public EventCallback<PaymentFilter> Changed{get;set;}[Parameter]public EventCallback Consult{get;set;}IReadOnlyList<string> uses=Array.Empty<string>(),regimes=Array.Empty<string>(),forms=Array.Empty<string>();
protected override void BuildRenderTree(RenderTreeBuilder b){
b.OpenElement(0,"div");b.AddAttribute(1,"class","dashboard-filter-strip");
b.OpenElement(2,"label");b.AddAttribute(3,"class","icon-field");b.AddContent(4,"Tipo de consulta");
// Years depend on the direction, so a direction change clears both Year and Period to 0. The user
// must then pick a year again before Consult is enabled.
b.OpenElement(5,"select");b.AddAttribute(6,"aria-label","Consulta de pagos");b.AddAttribute(7,"value",Filter.Direction);b.AddAttribute(8,"disabled",Busy);b.AddAttribute(9,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,e=>Changed.InvokeAsync(Filter with{Direction=e.Value?.ToString()??"",Year=0,Period=0})));
b.OpenElement(10,"option");b.AddAttribute(11,"value");b.AddContent(12,"Selecciona");b.CloseElement();
// These options have no value attribute, so the browser reports their text, which becomes
// Filter.Direction.
b.OpenElement(13,"option");b.AddContent(14,"Emitidos");b.CloseElement();
b.OpenElement(15,"option");b.AddContent(16,"Recibidos");b.CloseElement();
b.CloseElement();b.CloseElement();
b.OpenElement(17,"label");b.AddAttribute(18,"class","icon-field");b.AddContent(19,"Ejercicio");
b.OpenElement(20,"select");b.AddAttribute(21,"aria-label","Ejercicio de pagos");b.AddAttribute(22,"value",Filter.Year);b.AddAttribute(23,"disabled",Busy);b.AddAttribute(24,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,YearChanged));
// "0" parses to Year 0, which means no year is chosen and disables the Consult button.
b.OpenElement(25,"option");b.AddAttribute(26,"value","0");b.AddContent(27,"Selecciona");b.CloseElement();
foreach(var year in Options.Years(Filter.Direction)){b.OpenElement(28,"option");b.SetKey(year);b.AddAttribute(29,"value",year);b.AddContent(30,year);b.CloseElement();}
b.CloseElement();b.CloseElement();
b.OpenElement(31,"label");b.AddAttribute(32,"class","icon-field");b.AddContent(33,"Periodo");
b.OpenElement(34,"select");b.AddAttribute(35,"aria-label","Periodo de pagos");b.AddAttribute(36,"value",Filter.Period);b.AddAttribute(37,"disabled",Busy);b.AddAttribute(38,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,PeriodChanged));
// Period 0 means all periods of the chosen year.
b.OpenElement(39,"option");b.AddAttribute(40,"value","0");b.AddContent(41,"Todos los periodos");b.CloseElement();
// Months 1 to 12 are given es-MX names, for example 1 shows as "enero".
for(var month=1;month<=12;month++){b.OpenElement(42,"option");b.AddAttribute(43,"value",month);b.AddContent(44,MonthName(month));b.CloseElement();}
b.CloseElement();b.CloseElement();
b.OpenElement(45,"label");b.AddAttribute(46,"class","icon-field");b.AddContent(47,"RFC");
// oninput raises Changed on every keystroke, not only when the field loses focus.
b.OpenElement(48,"input");b.AddAttribute(49,"aria-label","RFC de pagos");b.AddAttribute(50,"value",Filter.Rfc);b.AddAttribute(51,"disabled",Busy);b.AddAttribute(52,"placeholder","Filtrar RFC…");b.AddAttribute(53,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,e=>Changed.InvokeAsync(Filter with{Rfc=e.Value?.ToString()??""})));b.CloseElement();
b.CloseElement();
// A null Forms is shown as all options selected. Any change in the multi-select then stores an
// explicit list in the filter.
b.OpenComponent<IconMultiSelect>(54);b.AddComponentParameter(55,"Label","Forma de pago");b.AddComponentParameter(56,"Options",forms);b.AddComponentParameter(57,"Selected",Filter.Forms??forms);b.AddComponentParameter(58,"Disabled",Busy);b.AddComponentParameter(59,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Forms=x})));b.CloseComponent();
b.OpenComponent<IconMultiSelect>(60);b.AddComponentParameter(61,"Label","Uso CFDI");b.AddComponentParameter(62,"Options",uses);b.AddComponentParameter(63,"Selected",Filter.Uses??uses);b.AddComponentParameter(64,"Disabled",Busy);b.AddComponentParameter(65,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Uses=x})));b.CloseComponent();
b.OpenComponent<IconMultiSelect>(66);b.AddComponentParameter(67,"Label","Régimen fiscal");b.AddComponentParameter(68,"Options",regimes);b.AddComponentParameter(69,"Selected",Filter.Regimes??regimes);b.AddComponentParameter(70,"Disabled",Busy);b.AddComponentParameter(71,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Regimes=x})));b.CloseComponent();
b.OpenComponent<IconButton>(72);b.AddComponentParameter(73,"Disabled",Busy||Filter.Year==0);b.AddComponentParameter(74,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,Consult));b.AddComponentParameter(75,"ChildContent",(RenderFragment)(c=>c.AddContent(76,"Consultar · F12")));b.CloseComponent();
b.CloseElement();}
/// <summary>
/// This runs on every parameter update, including each Filter round trip. Distinct shows two
/// entries that share a Filtro value only once.
/// </summary>
protected override void OnParametersSet(){uses=Options.Uses.Select(x=>x.Filtro).Distinct().ToArray();regimes=Options.Regimes.Select(x=>x.Filtro).Distinct().ToArray();forms=Options.Forms.Select(x=>x.Filtro).Distinct().ToArray();}
/// <summary>
/// A value that is not a number, or a null value, is ignored and raises no change. A valid year
/// also clears Period, because periods belong to that year.
/// </summary>
Task YearChanged(ChangeEventArgs e){if(!int.TryParse(e.Value?.ToString(),out var value))return Task.CompletedTask;return Changed.InvokeAsync(Filter with{Year=value,Period=0});}
/// <summary>
/// Only the period is replaced here, and the direction and year stay as they are.
/// </summary>
Task PeriodChanged(ChangeEventArgs e){if(!int.TryParse(e.Value?.ToString(),out var value))return Task.CompletedTask;return Changed.InvokeAsync(Filter with{Period=value});}
/// <summary>
/// The culture is fixed to es-MX, so month names do not follow the user's culture.
/// </summary>
static string MonthName(int month)=>System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);}
