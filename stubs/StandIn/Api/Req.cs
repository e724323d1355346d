// Stand-in for the vendor's HTTPS API (see Program.cs): request shape and reply helpers.
using System.Text.Json;
using ObleNo.Contracts;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// One loose shape for every query body the client sends (bound case-insensitively): the taxpayer,
/// direction, year, period, types, rate and the option lists the R requests echo back.
/// </summary>
public sealed class Req
{
    public string? Mac { get; set; }
    public string? RfcContribuyente { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public string? TipoConsulta { get; set; }
    /// <summary>A direction string, or (duplicates, related documents) a list of {TipoDeComprobante}.</summary>
    public JsonElement Tipo { get; set; }
    /// <summary>The option lists of a P answer, filtered (object), or a list of {TipoDeComprobante} (array).</summary>
    public JsonElement lst { get; set; }
    public string? UUID { get; set; }
    public string? RfcContraparte { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string? Estatus { get; set; }
    public string? EstatusProcesoCancelacion { get; set; }
    public string? Consulta { get; set; }
    public string? regimen { get; set; }
    public decimal TasaOCuota { get; set; }
    public string? TipoComprobante { get; set; }
    public string? RegimenFiscal { get; set; }

    public string Rfc => (RfcContribuyente ?? "").Trim().ToUpperInvariant();

    /// <summary>Emitidos or Recibidos; the customer/supplier spellings some views use are accepted too.</summary>
    public string Dir => Direction(TipoConsulta is { Length: > 0 } ? TipoConsulta : Consulta ?? (Tipo.ValueKind == JsonValueKind.String ? Tipo.GetString() : ""));

    public static string Direction(string? value) => value switch
    {
        "Clientes" or "E" => "Emitidos",
        "Proveedores" or "R" => "Recibidos",
        "Todo" or "Todos" => "",
        _ => value ?? "",
    };

    /// <summary>Voucher types asked for in Tipo or lst ({TipoDeComprobante} items); empty means all.</summary>
    public HashSet<string> Types()
    {
        var set = new HashSet<string>();
        foreach (var e in new[] { Tipo, lst }.Where(x => x.ValueKind == JsonValueKind.Array))
            foreach (var item in e.EnumerateArray())
                if (Prop(item, "TipoDeComprobante") is { Length: > 0 } t) set.Add(t);
        return set;
    }

    /// <summary>Values of one field of one option list echoed in lst (e.g. lstSATMetodoPago → Clave); null when no list was sent.</summary>
    public HashSet<string>? Selected(string list, string field)
    {
        if (lst.ValueKind != JsonValueKind.Object) return null;
        var array = lst.EnumerateObject().FirstOrDefault(x => x.Name.Equals(list, StringComparison.OrdinalIgnoreCase)).Value;
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() == 0) return null;
        return array.EnumerateArray().Select(x => Prop(x, field) ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static string? Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.EnumerateObject().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: JsonValueKind.String } p
            ? p.Value.GetString() : null;

    public bool InPeriod(DateTime date) => (Ejercicio == 0 || date.Year == Ejercicio) && (Periodo == 0 || date.Month == Periodo);
}

public static class Reply
{
    public static ApiReply<T> Ok<T>(T dato) => new() { Exito = 1, Mensaje = "", Dato = dato };
    public static ApiReply<T> Fail<T>(string message) => new() { Exito = 0, Mensaje = message };

    /// <summary>Descriptions of the SAT catalogue keys the data set uses (c_FormaPago, c_MetodoPago, c_UsoCFDI, c_RegimenFiscal).</summary>
    public static readonly Dictionary<string, string> FormaPago = new()
    {
        ["01"] = "Efectivo", ["02"] = "Cheque nominativo", ["03"] = "Transferencia electrónica de fondos", ["04"] = "Tarjeta de crédito",
        ["28"] = "Tarjeta de débito", ["99"] = "Por definir",
    };
    public static readonly Dictionary<string, string> MetodoPago = new() { ["PUE"] = "Pago en una sola exhibición", ["PPD"] = "Pago en parcialidades o diferido" };
    public static readonly Dictionary<string, string> UsoCfdi = new()
    {
        ["G01"] = "Adquisición de mercancías", ["G02"] = "Devoluciones, descuentos o bonificaciones", ["G03"] = "Gastos en general",
        ["I01"] = "Construcciones", ["D01"] = "Honorarios médicos, dentales y gastos hospitalarios", ["S01"] = "Sin efectos fiscales",
        ["CP01"] = "Pagos", ["CN01"] = "Nómina",
    };
    public static readonly Dictionary<string, (string Descripcion, bool Fisica, bool Moral)> Regimen = new()
    {
        ["601"] = ("General de Ley Personas Morales", false, true), ["603"] = ("Personas Morales con Fines no Lucrativos", false, true),
        ["605"] = ("Sueldos y Salarios e Ingresos Asimilados a Salarios", true, false), ["606"] = ("Arrendamiento", true, false),
        ["612"] = ("Personas Físicas con Actividades Empresariales y Profesionales", true, false), ["621"] = ("Incorporación Fiscal", true, false),
        ["626"] = ("Régimen Simplificado de Confianza", true, true),
    };
}
