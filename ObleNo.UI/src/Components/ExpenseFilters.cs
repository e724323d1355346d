/*
 * Renders the expense filter strip but never stores edits itself: each control builds a changed
 * copy of Filter with a record `with` expression and passes it to Changed, so the parent must send
 * the new Filter back before the controls show it. The year choices depend on the chosen
 * direction, and the four multi-select lists are rebuilt from Options in OnParametersSet. Choosing
 * a direction clears year and period, choosing a year clears the period, and the consult button
 * stays disabled until a year is chosen.
 */
using ObleNo.Application.Cfdi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ObleNo.UI.Components;
/// <summary>Filtros operativos para egresos.</summary>
public class ExpenseFilters : ComponentBase {
 [Parameter] public ExpenseFilter Filter {get;set;} = new("",0,"");
 [Parameter] public ExpenseOptions Options {get;set;}=new(new CalnoTia.Objetos.VisorSAT.olstVisorSATEgresos());
 /// <summary>
 /// Busy disables every select, the RFC input, the four multi-selects and the consult button
 /// together.
 /// </summary>
 [Parameter] public bool Busy {get;set;} [Parameter] public EventCallback<ExpenseFilter> Changed {get;set;} [Parameter] public EventCallback Consult {get;set;}
 /// <summary>
 /// Distinct Filtro values taken from Options; each list is both the set of choices and the default
 /// selection when the matching Filter list is null.
 /// </summary>
 private IReadOnlyList<string> uses=System.Array.Empty<string>(), regimes=System.Array.Empty<string>(), methods=System.Array.Empty<string>(), forms=System.Array.Empty<string>();
 protected override void BuildRenderTree(RenderTreeBuilder builder){
  builder.OpenElement(0,"div");builder.AddAttribute(1,"class","dashboard-filter-strip");
  builder.OpenElement(2,"label");builder.AddAttribute(3,"class","icon-field");builder.AddContent(4,"Tipo de consulta");
  builder.OpenElement(5,"select");builder.AddAttribute(6,"aria-label","Consulta de egresos");builder.AddAttribute(7,"value",Filter.Direction);builder.AddAttribute(8,"disabled",Busy);
  // A new direction resets Year and Period to 0 because the year options come from Options.Years
  // for that direction; a null value becomes an empty string.
  builder.AddAttribute(9,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,e=>Changed.InvokeAsync(Filter with{Direction=e.Value?.ToString()??string.Empty,Year=0,Period=0})));
  builder.OpenElement(10,"option");builder.AddAttribute(11,"value");builder.AddContent(12,"Selecciona");builder.CloseElement();
  // These two options have no value attribute, so the browser reports their text, which becomes
  // Filter.Direction.
  builder.OpenElement(13,"option");builder.AddContent(14,"Emitidos");builder.CloseElement();
  builder.OpenElement(15,"option");builder.AddContent(16,"Recibidos");builder.CloseElement();
  builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(17,"\n    ");
  builder.OpenElement(18,"label");builder.AddAttribute(19,"class","icon-field");builder.AddContent(20,"Ejercicio");
  builder.OpenElement(21,"select");builder.AddAttribute(22,"aria-label","Ejercicio de egresos");builder.AddAttribute(23,"value",Filter.Year);builder.AddAttribute(24,"disabled",Busy);
  builder.AddAttribute(25,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,YearChanged));
  builder.OpenElement(26,"option");builder.AddAttribute(27,"value","0");builder.AddContent(28,"Selecciona");builder.CloseElement();
  // SetKey(year) makes the diff match options by year rather than by position when the list
  // changes with the direction.
  foreach(int year in Options.Years(Filter.Direction)){builder.OpenElement(29,"option");builder.AddAttribute(30,"value",year);builder.SetKey(year);builder.AddContent(31,year);builder.CloseElement();}
  builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(32,"\n    ");
  builder.OpenElement(33,"label");builder.AddAttribute(34,"class","icon-field");builder.AddContent(35,"Periodo");
  builder.OpenElement(36,"select");builder.AddAttribute(37,"aria-label","Periodo de egresos");builder.AddAttribute(38,"value",Filter.Period);builder.AddAttribute(39,"disabled",Busy);
  builder.AddAttribute(40,"onchange",EventCallback.Factory.Create<ChangeEventArgs>(this,PeriodChanged));
  builder.OpenElement(41,"option");builder.AddAttribute(42,"value","0");builder.AddContent(43,"Todos los periodos");builder.CloseElement();
  // After the 0 entry for all periods, months 1 to 12 are listed with names from MonthName.
  for(int month=1;month<=12;month++){builder.OpenElement(44,"option");builder.AddAttribute(45,"value",month);builder.AddContent(46,MonthName(month));builder.CloseElement();}
  builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(47,"\n    ");
  builder.OpenElement(48,"label");builder.AddAttribute(49,"class","icon-field");builder.AddContent(50,"RFC");
  builder.OpenElement(51,"input");builder.AddAttribute(52,"aria-label","RFC de egresos");builder.AddAttribute(53,"value",Filter.Rfc);builder.AddAttribute(54,"disabled",Busy);builder.AddAttribute(55,"placeholder","Filtrar RFC…");
  // oninput fires on every keystroke, so each character typed raises Changed with the new Rfc and
  // the other fields unchanged.
  builder.AddAttribute(56,"oninput",EventCallback.Factory.Create<ChangeEventArgs>(this,e=>Changed.InvokeAsync(Filter with{Rfc=e.Value?.ToString()??string.Empty})));
  builder.CloseElement();builder.CloseElement();
  builder.AddMarkupContent(57,"\n    ");
  // A null Filter.Methods is shown as every option selected; once the multi-select reports a list,
  // that list replaces null in the copy. The next three multi-selects follow the same rule.
  builder.OpenComponent<IconMultiSelect>(58);builder.AddComponentParameter(59,"Label","Método de pago");builder.AddComponentParameter(60,"Options",methods);builder.AddComponentParameter(61,"Selected",Filter.Methods??methods);builder.AddComponentParameter(62,"Disabled",Busy);
  builder.AddComponentParameter(63,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Methods=x})));builder.CloseComponent();
  builder.AddMarkupContent(64,"\n    ");
  builder.OpenComponent<IconMultiSelect>(65);builder.AddComponentParameter(66,"Label","Forma de pago");builder.AddComponentParameter(67,"Options",forms);builder.AddComponentParameter(68,"Selected",Filter.Forms??forms);builder.AddComponentParameter(69,"Disabled",Busy);
  builder.AddComponentParameter(70,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Forms=x})));builder.CloseComponent();
  builder.AddMarkupContent(71,"\n    ");
  builder.OpenComponent<IconMultiSelect>(72);builder.AddComponentParameter(73,"Label","Uso CFDI");builder.AddComponentParameter(74,"Options",uses);builder.AddComponentParameter(75,"Selected",Filter.Uses??uses);builder.AddComponentParameter(76,"Disabled",Busy);
  builder.AddComponentParameter(77,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Uses=x})));builder.CloseComponent();
  builder.AddMarkupContent(78,"\n    ");
  builder.OpenComponent<IconMultiSelect>(79);builder.AddComponentParameter(80,"Label","Régimen fiscal");builder.AddComponentParameter(81,"Options",regimes);builder.AddComponentParameter(82,"Selected",Filter.Regimes??regimes);builder.AddComponentParameter(83,"Disabled",Busy);
  builder.AddComponentParameter(84,"Changed",EventCallback.Factory.Create<IReadOnlyList<string>>(this,x=>Changed.InvokeAsync(Filter with{Regimes=x})));builder.CloseComponent();
  builder.AddMarkupContent(85,"\n    ");
  // Year 0 is the value of the "Selecciona" entry, so the button cannot be pressed until a real
  // year is chosen.
  builder.OpenComponent<IconButton>(86);builder.AddComponentParameter(87,"Disabled",Busy||Filter.Year==0);builder.AddComponentParameter(88,"OnClick",EventCallback.Factory.Create<MouseEventArgs>(this,Consult));
  builder.AddAttribute(89,"ChildContent",(RenderFragment)(child=>child.AddMarkupContent(90,"Consultar · F12")));builder.CloseComponent();
  builder.CloseElement();
 }
 /// <summary>
 /// Runs on every parameter update so the lists follow a new Options; Distinct keeps the first
 /// occurrence of each Filtro value in source order.
 /// </summary>
 protected override void OnParametersSet(){uses=Options.Uses.Select(x=>x.Filtro).Distinct().ToArray();regimes=Options.Regimes.Select(x=>x.Filtro).Distinct().ToArray();methods=Options.Methods.Select(x=>x.Filtro).Distinct().ToArray();forms=Options.Forms.Select(x=>x.Filtro).Distinct().ToArray();}
 /// <summary>
 /// Non-numeric values are ignored and Changed is not raised; the "Selecciona" entry parses to 0
 /// and is reported. A new year resets Period to 0, meaning all periods.
 /// </summary>
 private Task YearChanged(ChangeEventArgs e){if(!int.TryParse(e.Value?.ToString(),out int v))return Task.CompletedTask;return Changed.InvokeAsync(Filter with{Year=v,Period=0});}
 /// <summary>
 /// 0 means all periods and 1 to 12 select a month; unparsable values are ignored.
 /// </summary>
 private Task PeriodChanged(ChangeEventArgs e){if(!int.TryParse(e.Value?.ToString(),out int v))return Task.CompletedTask;return Changed.InvokeAsync(Filter with{Period=v});}
 /// <summary>
 /// Always uses the es-MX month names whatever the current culture, e.g. 1 gives "enero" and 12
 /// "diciembre".
 /// </summary>
 private static string MonthName(int month)=>System.Globalization.CultureInfo.GetCultureInfo("es-MX").DateTimeFormat.GetMonthName(month);
}
