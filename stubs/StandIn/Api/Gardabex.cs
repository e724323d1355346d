// Stand-in for the vendor's HTTPS API (see Program.cs): the sales / accounting / SAT reconciliation
// of the special client (GARDABEX routes), and the template host (www.vendor-assets.example/templates/).
using ObleNo.Contracts;
using StandIn.Store;

namespace StandIn.Api;

/// <summary>
/// An import replaces the taxpayer's sales (ExpVentas) and ledger (AuxConta) rows; the periods are
/// those the imported rows fall in; a period's result sets each sale against the CFDI of its UUID
/// and each ledger entry against its sale (by movement) and that sale's CFDI.
/// </summary>
public static class Gardabex
{
    private const string Route = "GARDABEXConciliacionVtasContaSAT/GARDABEXConciliacionVtasContaSAT";

    public static void Map(RouteGroupBuilder api, IEndpointRouteBuilder app)
    {
        api.MapPost(Route + "C", (GardabexImportBody q, CfdiStore s) =>
        {
            var rfc = (q.RfcContribuyente ?? "").Trim().ToUpperInvariant();
            if (rfc.Length == 0 || q.lstV is not { Count: > 0 } || q.lstC is not { Count: > 0 }) return Reply.Fail<object>("La importación requiere ventas y movimientos contables.");
            s.Gardabex[rfc] = new GardabexImport(q.lstV, q.lstC, DateTime.Now);
            return new ApiReply<object> { Exito = 1, Mensaje = $"Se importaron {q.lstV.Count} ventas y {q.lstC.Count} movimientos contables." };
        });
        api.MapPost(Route + "P", (Req q, CfdiStore s) => Reply.Ok(s.Gardabex.TryGetValue(q.Rfc, out var data)
            ? data.Sales.Select(x => (x.Ejercicio, x.Periodo)).Concat(data.Entries.Select(x => (x.Ejercicio, x.Periodo))).Distinct().Order()
                .Select(x => new { x.Ejercicio, x.Periodo }).ToList<object>()
            : []));
        api.MapPost(Route + "R", (Req q, CfdiStore s) => Reply.Ok(Reconcile(s, q)));
        app.MapGet("/templates/BrareNorVtasContaC.xlsx", (CfdiStore s) =>
            Path.Combine(s.DataFolder, "templates", "BrareNorVtasContaC.xlsx") is var path && File.Exists(path)
                ? Results.File(path, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "BrareNorVtasContaC.xlsx")
                : Results.NotFound())
            .RequireHost("www.vendor-assets.example");
    }

    private static object Reconcile(CfdiStore s, Req q)
    {
        if (!s.Gardabex.TryGetValue(q.Rfc, out var data)) return new { lstConta = Array.Empty<object>(), lstVta = Array.Empty<object>() };
        CfdiRecord? Cfdi(string uuid) => s.Find(uuid) is { } r && r.Direction(q.Rfc) == "Emitidos" ? r : null;
        static string Indicator(CfdiRecord? cfdi, decimal amount) => cfdi is null ? "Sin CFDI" : Math.Abs(amount - cfdi.Total) <= 1m ? "Conciliado" : "Diferencia";
        var sales = data.Sales.Where(x => x.Ejercicio == q.Ejercicio && x.Periodo == q.Periodo).Select(x =>
        {
            var cfdi = Cfdi(x.UUID);
            return new
            {
                RfcContribuyente = q.Rfc, x.Sucursal, Reporte = "ExpVentas", x.FechaEmision, x.Movimiento, x.Mov, x.Ejercicio, x.Periodo,
                SerieFolio = cfdi is null ? "" : cfdi.Serie + cfdi.Folio, Total = (decimal)x.Total, PolizaContable = x.Poliza, TotalSAT = cfdi?.Total ?? 0m,
                x.Usuario, x.Almacen, EstatusExpVtas = x.Estatus, TipoComprobante = cfdi?.TipoDeComprobante ?? "", x.UUID,
                EstatusSAT = cfdi?.Estatus ?? "No encontrado", Indicador = Indicator(cfdi, (decimal)x.Total),
            };
        }).ToList();
        var entries = data.Entries.Where(x => x.Ejercicio == q.Ejercicio && x.Periodo == q.Periodo).Select(x =>
        {
            var sale = data.Sales.FirstOrDefault(v => v.Movimiento == x.Movimiento);
            var cfdi = sale is null ? null : Cfdi(sale.UUID);
            var amount = (decimal)(x.Debe != 0 ? x.Debe : x.Haber);
            var iva16 = cfdi?.Traslados.Where(t => t is { Impuesto: "002", TasaOCuota: 0.16m }).ToList() ?? [];
            var iva0 = cfdi?.Traslados.Where(t => t is { Impuesto: "002", TipoFactor: "Tasa", TasaOCuota: 0m }).ToList() ?? [];
            return new
            {
                RfcContribuyente = q.Rfc, FechaProcesamiento = data.Imported, FechaVta = sale?.FechaEmision ?? default, EjercicioVta = sale?.Ejercicio ?? 0, PeriodoVta = sale?.Periodo ?? 0,
                FechaContable = x.FechaEmision, EjercicioContable = x.Ejercicio, PeriodoContable = x.Periodo,
                FechaCFDI = cfdi?.Fecha ?? default, EjercicioCFDI = cfdi?.Fecha.Year ?? 0, PeriodoCFDI = cfdi?.Fecha.Month ?? 0,
                x.Movimiento, x.Mov, Total_ExpVtas = (decimal)(sale?.Total ?? 0), x.Concepto, Debe = (decimal)x.Debe, Haber = (decimal)x.Haber,
                Estatus_ExpVtas = sale?.Estatus ?? "", UUID = sale?.UUID ?? "", ImporteMapeado_CFDI = cfdi?.Total ?? 0m,
                Diferencia_ContaSAT = amount - (cfdi?.Total ?? 0m), SemaforoIntegridad = Indicator(cfdi, amount),
                x.CuentaContable, Descripcion_Cuenta = x.Descripcion, x.PolizaContable, TipoCambio = (decimal)x.TipoCambio,
                SubTotal_CFDI = cfdi?.SubTotal ?? 0m, Descuento_CFDI = cfdi?.Descuento ?? 0m, SubTotalNeto_CFDI = (cfdi?.SubTotal ?? 0m) - (cfdi?.Descuento ?? 0m), Total_CFDI = cfdi?.Total ?? 0m,
                BaseBruta_IVA16 = iva16.Sum(t => t.Base), BaseNeta_IVA16 = iva16.Sum(t => t.Base), Impuesto_IVA16 = iva16.Sum(t => t.Importe),
                BaseBruta_IVA0 = iva0.Sum(t => t.Base), BaseNeta_IVA0 = iva0.Sum(t => t.Base),
                TipoDeComprobante = cfdi?.TipoDeComprobante ?? "", EstadoComprobante = cfdi?.Estatus ?? "",
            };
        }).ToList();
        return new { lstConta = entries, lstVta = sales };
    }
}

public sealed record GardabexImportBody(string? Mac, string? RfcContribuyente, List<GardabexSale>? lstV, List<GardabexEntry>? lstC);

/// <summary>One taxpayer's imported rows and when they arrived.</summary>
public sealed record GardabexImport(List<GardabexSale> Sales, List<GardabexEntry> Entries, DateTime Imported);

/// <summary>A sale of the ExpVentas sheet (the fields the reconciliation uses).</summary>
public sealed class GardabexSale
{
    public string Movimiento { get; set; } = "";
    public string Mov { get; set; } = "";
    public DateTime FechaEmision { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public string Almacen { get; set; } = "";
    public int Sucursal { get; set; }
    public double Total { get; set; }
    public string Poliza { get; set; } = "";
    public string Estatus { get; set; } = "";
    public string UUID { get; set; } = "";
    public string Usuario { get; set; } = "";
}

/// <summary>A movement of the AuxConta ledger (the fields the reconciliation uses).</summary>
public sealed class GardabexEntry
{
    public double TipoCambio { get; set; }
    public string CuentaContable { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public DateTime FechaEmision { get; set; }
    public int Ejercicio { get; set; }
    public int Periodo { get; set; }
    public string PolizaContable { get; set; } = "";
    public string Concepto { get; set; } = "";
    public double Debe { get; set; }
    public double Haber { get; set; }
    public string Mov { get; set; } = "";
    public string Movimiento { get; set; } = "";
}
