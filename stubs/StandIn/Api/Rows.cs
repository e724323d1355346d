// Stand-in for the vendor's HTTPS API (see Program.cs): projection of stored CFDI into the API's row types.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using CalnoTia.VisorCFDI;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// Projection helpers shared by every route. A CFDI becomes a bag of values named as the DTOs name
/// their properties (header, amounts and the ~80-field tax block); Fill copies the bag into any DTO
/// by property name, and Sum adds up the decimal properties of grouped rows.
/// </summary>
public static class Rows
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Props = new();
    private static PropertyInfo[] Writable(Type t) => Props.GetOrAdd(t, x => x.GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).ToArray());

    public static string Date(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Header, amounts and tax block of one CFDI; dir is the direction for the asking taxpayer.</summary>
    public static Dictionary<string, object> Values(CfdiRecord r, string dir = "")
    {
        var d = new Dictionary<string, object>
        {
            ["Id"] = r.Id, ["UUID"] = r.Uuid, ["VersionCFDI"] = r.Version, ["Version"] = r.Version, ["Serie"] = r.Serie, ["Folio"] = r.Folio,
            ["FechaCFDI"] = r.Fecha, ["EjercicioCFDI"] = r.Fecha.Year, ["PeriodoCFDI"] = r.Fecha.Month, ["DiaCFDI"] = r.Fecha.Day,
            ["InformacionGlobalPeriodicidad"] = r.InformacionGlobalPeriodicidad, ["InformacionGlobalMeses"] = r.InformacionGlobalMeses,
            ["InformacionGlobalAño"] = r.InformacionGlobalAño, ["Exportacion"] = r.Exportacion, ["LugarExpedicion"] = r.LugarExpedicion,
            ["Confirmacion"] = r.Confirmacion, ["CondicionesDePago"] = r.CondicionesDePago, ["FormaDePago"] = r.FormaPago,
            ["MetodoDePago"] = r.MetodoPago, ["TipoDeComprobante"] = r.TipoDeComprobante, ["TipoCambio"] = r.TipoCambio, ["Moneda"] = r.Moneda,
            ["EmisorRFC"] = r.EmisorRfc, ["EmisorNombre"] = r.EmisorNombre, ["EmisorRegimenFiscal"] = r.EmisorRegimen,
            ["EmisorFacAtrAdquiriente"] = r.EmisorFacAtrAdquirente, ["ReceptorRFC"] = r.ReceptorRfc, ["ReceptorNombre"] = r.ReceptorNombre,
            ["ReceptorDomicilioFiscal"] = r.ReceptorDomicilio, ["ReceptorRegimenFiscal"] = r.ReceptorRegimen, ["RegimenFiscal"] = r.ReceptorRegimen,
            ["ReceptorUsoCFDI"] = r.UsoCfdi, ["ReceptorResidenciaFiscal"] = r.ReceptorResidenciaFiscal, ["ReceptorNumReg"] = r.ReceptorNumRegIdTrib,
            ["FechaTimbrado"] = r.FechaTimbrado, ["EstadoComprobante"] = r.Estatus,
            ["SubTotal"] = r.SubTotal, ["Subtotal"] = r.SubTotal, ["Descuento"] = r.Descuento, ["SubTotalNeto"] = r.SubTotal - r.Descuento, ["Total"] = r.Total,
            ["Conceptos"] = string.Join(" | ", r.Conceptos.Select(x => x.Descripcion)),
            ["TipoConsulta"] = dir, ["Tipo"] = dir, ["Origen"] = dir,
        };
        // Payroll carries no Impuestos node; everything else takes its taxes from the concepts.
        var noObjeto = r.TipoDeComprobante is "I" or "E" ? r.Conceptos.Where(x => x.ObjetoImp == "01" || (x.Traslados.Count == 0 && x.Retenciones.Count == 0)).Sum(x => x.Importe - x.Descuento) : 0m;
        TaxBlock(d, r.Traslados, r.Retenciones, noObjeto);
        Validate(d, r.Total);
        return d;
    }

    /// <summary>
    /// One row per related document of a payment: the payment's header, the payment fields, and the
    /// tax block taken from the document's ImpuestosDR (amounts in the document's share of the payment).
    /// </summary>
    public static Dictionary<string, object> PaymentValues(CfdiRecord p, Pago pago, Docto dr, CfdiStore store, string dir)
    {
        var d = Values(p, dir);
        TaxBlock(d, dr.Traslados, dr.Retenciones, dr.ObjetoImpDR == "01" ? dr.ImpPagado : 0m);
        var sinImpuestos = dr.Traslados.Count + dr.Retenciones.Count > 0 ? dr.Traslados.Where(x => x.Impuesto == "002").Select(x => x.Base).DefaultIfEmpty(0).Max() : dr.ImpPagado;
        d["SubTotal"] = d["Subtotal"] = d["SubTotalNeto"] = sinImpuestos; d["Descuento"] = 0m; d["Total"] = dr.ImpPagado;
        d["ImpPagadoSinImpuestos"] = sinImpuestos;
        d["EjercicioPago"] = pago.FechaPago.Year; d["PeriodoPago"] = pago.FechaPago.Month; d["DiaPago"] = pago.FechaPago.Day;
        d["TipoCambioP"] = pago.TipoCambioP; d["Monto"] = pago.Monto; d["IdDocumento"] = dr.IdDocumento; d["IdDocumentoPago"] = dr.IdDocumento;
        d["FormaDePagoP"] = pago.FormaDePagoP; d["MonedaP"] = pago.MonedaP; d["ImpPagado"] = d["TotalPagado"] = dr.ImpPagado; d["ObjetoImpDR"] = dr.ObjetoImpDR;
        d["FormaDePagoPago"] = pago.FormaDePagoP; d["MonedaPago"] = pago.MonedaP; d["TipoCambioPago"] = pago.TipoCambioP; d["ObjetoImpDRPago"] = dr.ObjetoImpDR;
        if (store.Find(dr.IdDocumento) is { } invoice)
        {
            d["IngresoEjercicioCFDI"] = invoice.Fecha.Year; d["IngresoPeriodoCFDI"] = invoice.Fecha.Month;
            d["IngresoUsoCFDI"] = invoice.UsoCfdi; d["IngresoFechaCFDI"] = invoice.Fecha;
        }
        Validate(d, dr.ImpPagado);
        return d;
    }

    private static void Validate(Dictionary<string, object> d, decimal total)
    {
        decimal V(string k) => d.TryGetValue(k, out var v) ? (decimal)v : 0m;
        var computed = V("SubTotal") - V("Descuento") + V("TotalTrasladosImpuestoIVA") + V("TotalTrasladosImpuestoIEPS")
            - V("TotalRetencionesISR") - V("TotalRetencionesIVA") - V("TotalRetencionesIEPS");
        d["ValidacionImportes"] = computed; d["DiferenciaValidacion"] = total - computed;
    }

    private static readonly Dictionary<int, string> IsrRates = new() { [10000] = "1", [12500] = "125", [21000] = "21", [40000] = "4", [50000] = "5", [80000] = "8", [100000] = "10", [350000] = "35" };
    private static readonly Dictionary<int, string> IvaRetRates = new() { [40000] = "4", [53333] = "53334", [53334] = "53334", [80000] = "8", [106666] = "106667", [106667] = "106667", [160000] = "16" };
    private static readonly Dictionary<int, string> IvaRates = new() { [80000] = "8", [160000] = "16" };
    private static readonly Dictionary<int, string> IepsRates = new() { [30000] = "3", [60000] = "6", [70000] = "7", [80000] = "8", [90000] = "9", [250000] = "25", [270000] = "27", [300000] = "30", [500000] = "50", [530000] = "53", [1600000] = "160" };
    private static int Key(decimal rate) => (int)Math.Round(rate * 1_000_000m);

    /// <summary>Name of the tax block's field for a withheld tax rate, e.g. ISR 10% is "ISR10".</summary>
    public static string RetentionField(TaxLine t) => t.Impuesto switch
    {
        "001" => "ISR" + IsrRates.GetValueOrDefault(Key(t.TasaOCuota), "OtrasTasas"),
        "002" => "IVA" + IvaRetRates.GetValueOrDefault(Key(t.TasaOCuota), "OtrasTasas"),
        _ => "IEPS",
    };

    /// <summary>Name of the tax block's field for a transferred tax rate, e.g. IVA 16% is "IVA16", exempt IVA is "IVAExento".</summary>
    public static string TransferField(TaxLine t) => (t.Impuesto, t.TipoFactor) switch
    {
        ("002", "Exento") => "IVAExento",
        ("002", _) when t.TasaOCuota == 0 => "IVA0",
        ("002", _) => "IVA" + IvaRates.GetValueOrDefault(Key(t.TasaOCuota), "OtrasTasas"),
        ("003", "Exento") => "IEPSExento",
        ("003", "Cuota") => "IEPSCuota",
        ("003", _) when t.TasaOCuota == 0 => "IEPS0",
        ("003", _) => "IEPS" + IepsRates.GetValueOrDefault(Key(t.TasaOCuota), "OtrasTasas"),
        _ => "",
    };

    /// <summary>Fills the TotalTraslados*/TotalRetenciones* block from tax lines, with the per-tax totals.</summary>
    public static void TaxBlock(Dictionary<string, object> d, IEnumerable<TaxLine> traslados, IEnumerable<TaxLine> retenciones, decimal baseNoObjeto)
    {
        foreach (var k in d.Keys.Where(k => k.StartsWith("TotalTraslados") || k.StartsWith("TotalRetenciones")).ToArray()) d.Remove(k);
        void Add(string k, decimal v) => d[k] = (d.TryGetValue(k, out var o) ? (decimal)o : 0m) + v;
        Add("TotalTrasladosBaseNoObjeto", baseNoObjeto);
        foreach (var t in traslados)
        {
            var f = TransferField(t);
            if (f == "") continue;
            // Exempt and zero-rate lines have only a base field in the DTOs; Fill ignores the unused amount.
            Add("TotalTrasladosBase" + f, t.Base); Add("TotalTrasladosImpuesto" + f, t.Importe);
            if (f.EndsWith("Exento")) continue;
            var tax = t.Impuesto == "002" ? "IVA" : "IEPS";
            Add("TotalTrasladosBase" + tax, t.Base); Add("TotalTrasladosImpuesto" + tax, t.Importe);
        }
        foreach (var t in retenciones)
        {
            var f = RetentionField(t);
            var tax = t.Impuesto switch { "001" => "ISR", "002" => "IVA", _ => "IEPS" };
            if (f != tax)
            {
                Add((f == "IVA53334" ? "TotalRetencionesBasee" : "TotalRetencionesBase") + f, t.Base);
                Add("TotalRetenciones" + f, t.Importe);
            }
            Add("TotalRetencionesBase" + tax, t.Base); Add("TotalRetenciones" + tax, t.Importe);
        }
        d["TotalImpuestosLocalesTrasladados"] = 0m; d["TotalImpuestosLocalesRetenidos"] = 0m;
    }

    public static decimal Dec(Dictionary<string, object> d, string key) => d.TryGetValue(key, out var v) && v is decimal m ? m : 0m;

    /// <summary>Copies the values into a new T by property name, converting types as the DTO declares them.</summary>
    public static T Fill<T>(Dictionary<string, object> values) where T : new() => Fill(new T(), values);

    public static T Fill<T>(T target, Dictionary<string, object> values)
    {
        foreach (var p in Writable(target!.GetType()))
            if (values.TryGetValue(p.Name, out var v)) p.SetValue(target, Convert(v, p.PropertyType));
        return target;
    }

    /// <summary>Adds every decimal property of T over the rows (by name) into target.</summary>
    public static T Sum<T>(T target, IEnumerable<Dictionary<string, object>> rows)
    {
        var list = rows.ToList();
        foreach (var p in Writable(target!.GetType()).Where(p => p.PropertyType == typeof(decimal)))
            p.SetValue(target, (decimal)p.GetValue(target)! + list.Sum(x => Dec(x, p.Name)));
        return target;
    }

    private static object? Convert(object? v, Type t)
    {
        if (v is null) return null;
        if (t.IsInstanceOfType(v)) return v;
        if (t == typeof(string)) return v is DateTime dt ? Date(dt) : System.Convert.ToString(v, CultureInfo.InvariantCulture);
        if (t == typeof(DateTime)) return v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, out var parsed) ? parsed : default(DateTime);
        var u = Nullable.GetUnderlyingType(t) ?? t;
        return v is IConvertible ? System.Convert.ChangeType(v, u, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The short status row (status, pending downloads, UUID search, pre-close) of a CFDI.</summary>
    public static oVisorCfdiCancelados Status(CfdiRecord r, string rfc, int id) => new()
    {
        Id = id, UUID = r.Uuid, Ejercicio = r.Fecha.Year, Periodo = r.Fecha.Month, Dia = r.Fecha.Day, Monto = r.Total,
        RfcEmisor = r.EmisorRfc, NombreEmisor = r.EmisorNombre, RfcReceptor = r.ReceptorRfc, NombreReceptor = r.ReceptorNombre,
        RfcPac = r.RfcPac, FechaEmision = Date(r.Fecha), FechaCertificacionSat = Date(r.FechaTimbrado), EfectoComprobante = r.TipoDeComprobante,
        Estatus = r.Estatus, FechaCancelacion = r.FechaCancelacion is { } f ? Date(f) : "", RfcContribuyente = rfc, Tipo = r.Direction(rfc),
        EstatusCancelacion = r.EstatusCancelacion, EstatusProcesoCancelacion = r.EstatusProcesoCancelacion, Descargas = "XML",
    };

    public static oVisorCfdiCancelados Status(Metadato m, string rfc, int id) => new()
    {
        Id = id, UUID = m.UUID, Ejercicio = m.FechaEmision.Year, Periodo = m.FechaEmision.Month, Dia = m.FechaEmision.Day, Monto = m.Monto,
        RfcEmisor = m.RfcEmisor, NombreEmisor = m.NombreEmisor, RfcReceptor = m.RfcReceptor, NombreReceptor = m.NombreReceptor, RfcPac = m.RfcPac,
        FechaEmision = Date(m.FechaEmision), FechaCertificacionSat = Date(m.FechaCertificacionSat), EfectoComprobante = m.EfectoComprobante,
        Estatus = m.Estatus, FechaCancelacion = m.FechaCancelacion is { } f ? Date(f) : "", RfcContribuyente = rfc,
        Tipo = m.RfcEmisor.Equals(rfc, StringComparison.OrdinalIgnoreCase) ? "Emitidos" : "Recibidos", Descargas = "",
    };
}
