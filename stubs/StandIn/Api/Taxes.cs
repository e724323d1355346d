// Stand-in for the vendor's HTTPS API (see Program.cs): tax viewer and DIOT routes.
using CalnoTia.Objetos.VisorImpuestos;
using CalnoTia.Objetos.VisorSAT;
using ObleNo.Contracts;
using StandIn.Store;
using Values = System.Collections.Generic.Dictionary<string, object>;

namespace StandIn.Api;

/// <summary>
/// Tax viewers: transferred taxes (IVA/IEPS, by rate), withheld taxes (ISR/IVA, by rate, and payroll
/// ISR), their concept lines, and the DIOT. Transferred IVA follows cash flow: PUE invoices and
/// credit notes in their own month, PPD invoices through their payments in the payment month.
/// Credit notes carry negative amounts, so sums are net.
/// </summary>
public static class Taxes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("VisorCfdiImpuestosT/CfdiImpuestosTP", (Req q, CfdiStore s) => Reply.Ok(Months(s, q, transferred: true).Select(x => new oVisorCfdiImpuestosTP { Ejercicio = x.Year, Periodo = x.Month }).ToList()));
        api.MapPost("VisorCfdiImpuestosT/CfdiImpuestosTR", (Req q, CfdiStore s) => Reply.Ok(Transferred(s, q)));
        api.MapPost("VisorCfdiImpuestosT/CfdiImpuestosTRConceptosTasasTLocales", () => new List<oVisorConceptosImpuestosTLocales>());
        api.MapPost("VisorCfdiImpuestosT/CfdiImpuestosTRConceptosTasas{kind}", (string kind, Req q, CfdiStore s) => Concepts<oVisorConceptosImpuestosT>(s, q, kind, "Trasladado"));
        api.MapPost("VisorCfdiImpuestosR/CfdiImpuestosRP", (Req q, CfdiStore s) => Reply.Ok(Months(s, q, transferred: false).Select(x => new oVisorCfdiImpuestosRP { Ejercicio = x.Year, Periodo = x.Month }).ToList()));
        api.MapPost("VisorCfdiImpuestosR/CfdiImpuestosRR", (Req q, CfdiStore s) => Reply.Ok(Retained(s, q)));
        api.MapPost("VisorCfdiImpuestosR/CfdiImpuestosRConceptosTasasRLocales", () => new List<oVisorConceptosImpuestosRLocales>());
        api.MapPost("VisorCfdiImpuestosR/CfdiImpuestosrRConceptosTasasRIsr", (Req q, CfdiStore s) => Concepts<oVisorConceptosImpuestosR>(s, q, "RIsr", "Retencion"));
        api.MapPost("VisorCfdiImpuestosR/CfdiImpuestosRConceptosTasas{kind}", (string kind, Req q, CfdiStore s) => Concepts<oVisorConceptosImpuestosR>(s, q, kind, "Retencion"));
        // The retention-payment complements (dividends, interest, platforms...) come with retention
        // CFDI ("R" portal), which this store holds none of.
        api.MapPost("VisorCfdiImpuestosR/CfdiRetenciones{kind}", () => new List<oVisorConceptosImpuestosR>());
        api.MapPost("DIOT/DIOTr", (Req q, CfdiStore s) => Reply.Ok(s.Diot.GetValueOrDefault(DiotKey(q), [])));
    }

    public static string DiotKey(Req q) => $"{q.Rfc}|{q.Ejercicio}|{q.Periodo}";

    private static IEnumerable<(int Year, int Month)> Months(CfdiStore s, Req q, bool transferred) =>
        s.Of(q.Rfc).SelectMany(x => transferred
            ? x.R.Traslados.Any() && x.R.MetodoPago != "PPD" ? [(x.R.Fecha.Year, x.R.Fecha.Month)] : x.R.Pagos.Where(p => p.Doctos.Any(d => d.Traslados.Count > 0)).Select(p => (p.FechaPago.Year, p.FechaPago.Month))
            : x.R.Retenciones.Any() || x.R.Nomina?.Lineas.Any(l => l is { Grupo: "Deduccion", Tipo: "002" }) == true ? [(x.R.Fecha.Year, x.R.Fecha.Month)] : x.R.Pagos.Where(p => p.Doctos.Any(d => d.Retenciones.Count > 0)).Select(p => (p.FechaPago.Year, p.FechaPago.Month)))
        .Distinct().Order();

    private static Values Signed(Values d)
    {
        if ((string)d["TipoDeComprobante"] == "E")
            foreach (var k in d.Keys.Where(k => d[k] is decimal && k != "TipoCambio").ToArray()) d[k] = -(decimal)d[k];
        return d;
    }

    /// <summary>PUE invoices and credit notes of the period (income side) and payment rows paid in it.</summary>
    private static (List<Values> Incomes, List<Values> Payments) Sources(CfdiStore s, Req q, bool ppdToo)
    {
        var incomes = Viewers.Scope(s, new Req { RfcContribuyente = q.Rfc, Ejercicio = q.Ejercicio, Periodo = q.Periodo }, "I", "E")
            .Where(x => ppdToo || x.R.MetodoPago != "PPD").Select(x => Signed(Rows.Values(x.R, x.Dir))).ToList();
        var payments = Viewers.PaymentDetail(s, new Req { RfcContribuyente = q.Rfc, Ejercicio = q.Ejercicio, Periodo = q.Periodo }).ToList();
        return (incomes, payments);
    }

    private static bool Current(Values d) => (string)d["EstadoComprobante"] != "Cancelado";

    /// <summary>
    /// The accumulated concepts of a row's tax block (prefix TotalTraslados or TotalRetenciones): the
    /// totals ("Base IVA", "Impuesto ISR") and, when rates is set, one per rate as the matrices name
    /// them ("Base IVA 16%", "Impuesto ISR 10%", "Base IVA 5.3334%", "Base IEPS Cuota", "Base No Objeto").
    /// Rate is "" for a total.
    /// </summary>
    private static IEnumerable<(string Tax, string Kind, string Rate, string Concept, decimal Amount)> Concepts(Values d, string prefix, bool rates)
    {
        foreach (var (key, value) in d)
        {
            if (!key.StartsWith(prefix) || value is not decimal amount) continue;
            var field = key[prefix.Length..];
            var kind = field.StartsWith("Base") ? "Base" : "Impuesto";
            // TotalRetencionesBaseeIVA53334 is spelled so in the DTOs.
            field = field.StartsWith("Basee") ? field[5..] : field.StartsWith(kind) ? field[kind.Length..] : field;
            if (field == "NoObjeto") { if (rates) yield return ("IVA", kind, "No Objeto", kind + " No Objeto", amount); continue; }
            var tax = new[] { "IEPS", "ISR", "IVA" }.FirstOrDefault(field.StartsWith);
            if (tax is null || (!rates && field != tax)) continue;
            var rate = field[tax.Length..] switch
            {
                "" => "", "OtrasTasas" => "Otras Tasas", "Exento" or "Cuota" => field[tax.Length..],
                "125" => "1.25%", "21" => "2.1%", "53334" => "5.3334%", "106667" => "10.6667%", var n => n + "%",
            };
            yield return (tax, kind, rate, rate == "" ? $"{kind} {tax}" : $"{kind} {tax} {rate}", amount);
        }
    }

    /// <summary>rates: false leaves out the per-rate concepts (the pre-close adds up every "Impuesto " concept).</summary>
    public static lstVisorCfdiImpuestosT Transferred(CfdiStore s, Req q, bool rates = true)
    {
        var (incomes, payments) = Sources(s, q, ppdToo: false);
        // A per-rate row's TipoImpuestoImporte names the matrices' column, so Amount(tax, "Impuesto") still sums the totals alone.
        var acum = from d in incomes.Concat(payments).Where(Current)
                   from c in Concepts(d, "TotalTraslados", rates)
                   group c.Amount by (Dir: (string)d["TipoConsulta"], Type: (string)d["TipoDeComprobante"], c.Tax, Kind: c.Rate == "" ? c.Kind : "Tasa o cuota", c.Concept) into g
                   where g.Sum() != 0
                   select new oVisorCfdiImpuestosT { TipoConsulta = g.Key.Dir, TipoDeComprobante = g.Key.Type, TipoImpuesto = g.Key.Tax, TipoImpuestoImporte = g.Key.Kind, Concepto = g.Key.Concept, Importe = g.Sum() };
        return new lstVisorCfdiImpuestosT
        {
            lstAcumulados = acum.ToList(),
            lstVisorSATIngresos = incomes.Select(Rows.Fill<olstVisorSATIngresosRDetalle>).ToList(),
            lstVisorSATPagos = payments.Select(Rows.Fill<olstVisorSATPagosRDetalle>).ToList(),
        };
    }

    public const string PayrollRegime = "Suledos y Salarios";

    public static lstVisorCfdiImpuestosR Retained(CfdiStore s, Req q, bool rates = true)
    {
        var (incomes, payments) = Sources(s, q, ppdToo: true);
        incomes = incomes.Where(d => Rows.Dec(d, "TotalRetencionesISR") + Rows.Dec(d, "TotalRetencionesIVA") + Rows.Dec(d, "TotalRetencionesIEPS") != 0).ToList();
        payments = payments.Where(d => Rows.Dec(d, "TotalRetencionesISR") + Rows.Dec(d, "TotalRetencionesIVA") + Rows.Dec(d, "TotalRetencionesIEPS") != 0).ToList();
        var payroll = Viewers.Payrolls(s, new Req { RfcContribuyente = q.Rfc, Ejercicio = q.Ejercicio, Periodo = q.Periodo });
        var acum = (from d in incomes.Concat(payments).Where(Current)
                    from c in Concepts(d, "TotalRetenciones", rates)
                    group c.Amount by (Dir: (string)d["TipoConsulta"], Type: (string)d["TipoDeComprobante"], Regime: (string)d["EmisorRegimenFiscal"], c.Tax, c.Concept) into g
                    where g.Sum() != 0
                    select new oVisorCfdiImpuestosR { TipoConsulta = g.Key.Dir, TipoDeComprobante = g.Key.Type, RegimenFiscal = g.Key.Regime, TipoImpuesto = g.Key.Tax, Concepto = g.Key.Concept, Importe = g.Sum() }).ToList();
        // ISR withheld in payroll (deduction 002), under the regime name the client's payroll card looks for.
        acum.AddRange(payroll.Where(x => !x.R.Cancelado).GroupBy(x => x.Dir).Select(g => new oVisorCfdiImpuestosR
        {
            TipoConsulta = g.Key, TipoDeComprobante = "N", RegimenFiscal = PayrollRegime, TipoImpuesto = "ISR", Concepto = "ISR Nómina",
            Importe = g.Sum(x => x.R.Nomina!.Lineas.Where(l => l is { Grupo: "Deduccion", Tipo: "002" }).Sum(l => l.Importe)),
        }).Where(x => x.Importe != 0));
        return new lstVisorCfdiImpuestosR
        {
            lstAcumulados = acum,
            lstVisorSATIngresos = incomes.Select(Rows.Fill<olstVisorSATIngresosRDetalle>).ToList(),
            lstVisorSATPagos = payments.Select(Rows.Fill<olstVisorSATPagosRDetalle>).ToList(),
            lstVisorSATNominas = payroll.Select(x => Rows.Fill<olstVisorSATNominas>(Viewers.PayrollValues(x.R, x.Dir))).ToList(),
        };
    }

    /// <summary>Which tax lines a concept route asks for; kind is the route's suffix (TIva, TIvaCero, RIsrOtrasTasas...).</summary>
    private static Func<TaxLine, bool>? Selector(string kind, decimal rate) => kind switch
    {
        "TIva" => t => t.Impuesto == "002" && t.TipoFactor == "Tasa" && t.TasaOCuota == rate,
        "TIvaExento" => t => Rows.TransferField(t) == "IVAExento",
        "TIvaCero" => t => Rows.TransferField(t) == "IVA0",
        "TIvaOtrasTasas" => t => Rows.TransferField(t) == "IVAOtrasTasas",
        "TIeps" => t => t.Impuesto == "003" && t.TipoFactor == "Tasa" && t.TasaOCuota == rate,
        "TIepsCero" => t => Rows.TransferField(t) == "IEPS0",
        "TIepsCuotas" => t => Rows.TransferField(t) == "IEPSCuota",
        "TIepsExento" => t => Rows.TransferField(t) == "IEPSExento",
        "TIepsOtrasTasas" => t => Rows.TransferField(t) == "IEPSOtrasTasas",
        "RIsr" => t => t.Impuesto == "001" && t.TasaOCuota == rate,
        "RIsrOtrasTasas" => t => Rows.RetentionField(t) == "ISROtrasTasas",
        "RIva" => t => t.Impuesto == "002" && t.TasaOCuota == rate,
        "RIvaOtrasTasas" => t => Rows.RetentionField(t) == "IVAOtrasTasas",
        _ => null,
    };

    /// <summary>
    /// Concept lines (one per concept and matching tax line) of the income CFDI (TipoComprobante "I",
    /// with credit notes) or the payments ("P") of the direction and period. TIvaNoObjeto lists the
    /// concepts that are not subject to tax.
    /// </summary>
    private static IResult Concepts<T>(CfdiStore s, Req q, string kind, string suffix) where T : new()
    {
        var select = Selector(kind, q.TasaOCuota);
        if (select is null && kind != "TIvaNoObjeto") return Results.NotFound();
        var scope = new Req { RfcContribuyente = q.Rfc, TipoConsulta = q.Dir, Ejercicio = q.Ejercicio, Periodo = q.Periodo };
        var rows = new List<T>();
        Values Tax(Values d, TaxLine? t)
        {
            if (t is null) return d;
            d["Base" + suffix] = t.Base; d["Impuesto" + suffix] = t.Impuesto; d["TipoFactor" + suffix] = t.TipoFactor;
            d["TasaOCuota" + suffix] = t.TasaOCuota; d["Importe" + suffix] = t.Importe;
            return d;
        }
        if (q.TipoComprobante == "P")
        {
            foreach (var (p, dir) in Viewers.Scope(s, new Req { RfcContribuyente = q.Rfc, TipoConsulta = q.Dir }, "P"))
                foreach (var pago in p.Pagos.Where(x => scope.InPeriod(x.FechaPago)))
                    foreach (var dr in pago.Doctos)
                        foreach (var t in (suffix == "Trasladado" ? dr.Traslados : dr.Retenciones).Where(t => select?.Invoke(t) == true))
                            rows.Add(Rows.Fill<T>(Tax(Rows.PaymentValues(p, pago, dr, s, dir), t)));
            return Results.Ok(rows);
        }
        foreach (var (r, dir) in Viewers.Scope(s, scope, "I", "E").Where(x => q.RegimenFiscal is not { Length: > 0 } || x.R.EmisorRegimen == q.RegimenFiscal))
            foreach (var c in r.Conceptos)
            {
                Values Line(TaxLine? t)
                {
                    var d = Rows.Values(r, dir);
                    d["Cantidad"] = c.Cantidad; d["ValorUnitario"] = c.ValorUnitario; d["Importe"] = c.Importe; d["Descuento"] = c.Descuento; d["ObjetoImp"] = c.ObjetoImp;
                    d["ClaveProdServ"] = c.ClaveProdServ; d["NoIdentificacion"] = c.NoIdentificacion; d["ClaveUnidad"] = c.ClaveUnidad; d["Unidad"] = c.Unidad; d["Descripcion"] = c.Descripcion;
                    return Signed(Tax(d, t));
                }
                if (kind == "TIvaNoObjeto") { if (c.ObjetoImp == "01" || c.Traslados.Count + c.Retenciones.Count == 0) rows.Add(Rows.Fill<T>(Line(null))); continue; }
                foreach (var t in (suffix == "Trasladado" ? c.Traslados : c.Retenciones).Where(select!)) rows.Add(Rows.Fill<T>(Line(t)));
            }
        return Results.Ok(rows);
    }

    /// <summary>
    /// DIOT rows of a month: one per received CFDI whose IVA was paid in it (PUE invoices and credit
    /// notes in their month, PPD invoices through their payments).
    /// </summary>
    public static List<DiotRow> DiotRows(CfdiStore s, Req q)
    {
        var scope = new Req { RfcContribuyente = q.Rfc, TipoConsulta = "Recibidos", Ejercicio = q.Ejercicio, Periodo = q.Periodo };
        var rows = new List<DiotRow>();
        DiotRow Row(CfdiRecord r, DateTime paid, Values d)
        {
            var credit = r.TipoDeComprobante == "E";
            return new DiotRow
            {
                Ejercicio = q.Ejercicio, Periodo = q.Periodo, EjercicioCFDI = r.Fecha.Year, PeriodoCFDI = r.Fecha.Month, EjercicioPago = paid.Year, PeriodoPago = paid.Month,
                FechaProcesamiento = DateTime.Now, UUID = r.Uuid, TipoCambio = r.TipoCambio, TipoDeComprobante = r.TipoDeComprobante, EmisorRFC = r.EmisorRfc,
                EmisorNombre = r.EmisorNombre, EmisorRegimenFiscal = r.EmisorRegimen, Moneda = r.Moneda,
                VA_Base16 = credit ? 0 : Rows.Dec(d, "TotalTrasladosBaseIVA16"), VA_DevDescBon16 = credit ? Rows.Dec(d, "TotalTrasladosBaseIVA16") : 0,
                DA_IVARetenido = Rows.Dec(d, "TotalRetencionesIVA"), DA_Exentos = Rows.Dec(d, "TotalTrasladosBaseIVAExento"),
                DA_Base0 = Rows.Dec(d, "TotalTrasladosBaseIVA0"), DA_NoObjetoNacional = Rows.Dec(d, "TotalTrasladosBaseNoObjeto"),
                DT_TipoTercero = r.EmisorRfc == "XEXX010101000" ? "05" : "04", DT_TipoOperacion = r.EmisorRegimen == "612" ? "03" : "85", DT_RFC = r.EmisorRfc,
                DA_EfectosFiscales = "01",
            };
        }
        foreach (var (r, _) in Viewers.Scope(s, scope, "I", "E").Where(x => !x.R.Cancelado && x.R.MetodoPago != "PPD"))
            rows.Add(Row(r, r.Fecha, Rows.Values(r)));
        foreach (var (p, _) in s.Of(q.Rfc).Where(x => x.Dir == "Recibidos" && x.R.TipoDeComprobante == "P" && !x.R.Cancelado))
            foreach (var pago in p.Pagos.Where(x => scope.InPeriod(x.FechaPago)))
                foreach (var dr in pago.Doctos)
                    if (s.Find(dr.IdDocumento) is { } invoice)
                        rows.Add(Row(invoice, pago.FechaPago, Rows.PaymentValues(p, pago, dr, s, "Recibidos")));
        return rows;
    }
}
