using CalnoTia.Objetos.VisorCFDIIntegraciones;
using ObleNo.Application.Access;
using ObleNo.Contracts;
namespace ObleNo.Application.Cfdi;
public sealed record NonconformingFilter(string Direction="",int Year=0,int Month=0,string Effect="Todos");
public sealed record NonconformingRequest(string Mac,string RfcContribuyente,int Ejercicio,int Periodo,string TipoConsulta,IReadOnlyList<lstSATtipoDeComprobante> lst);
