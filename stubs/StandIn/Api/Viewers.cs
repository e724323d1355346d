// Stand-in for the vendor's HTTPS API (see Program.cs): SAT viewer routes (income, expenses, payments, payroll, PPD).
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorSAT;
using StandIn.Store;
using Values = System.Collections.Generic.Dictionary<string, object>;

namespace StandIn.Api;

/// <summary>
/// The SAT viewers (income, expenses, payments, payroll, PPD integration): P routes list what the
/// store holds for the taxpayer, R routes filter the store by direction, year, period, type and the
/// echoed option lists, and project into the client's DTOs.
/// </summary>
public static class Viewers
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("VisorSATIngresos/SATIngresosP", (Req q, CfdiStore s) => Reply.Ok(Options<olstVisorSATIngresos, oVisorIngresosRfc>(s, q, "I", false)));
        api.MapPost("VisorSATIngresos/SATIngresosR", (Req q, CfdiStore s) => Reply.Ok(new lstVisorSATIngresosR
        {
            olstVisorSATIngresosRDetalle = Detail(s, q, "I", "lstVisorIngresosRfc").Select(Rows.Fill<olstVisorSATIngresosRDetalle>).ToList(),
            olstVisorSATIngresosRAgrupado = Group<olstVisorSATInresosRAgrupado>(Detail(s, q, "I", "lstVisorIngresosRfc"), "EjercicioCFDI", "PeriodoCFDI"),
        }));
        api.MapPost("VisorSATEgresos/SATEgresosP", (Req q, CfdiStore s) => Reply.Ok(Options<olstVisorSATEgresos, oVisorEgresosRfc>(s, q, "E", false)));
        api.MapPost("VisorSATEgresos/SATEgresosR", (Req q, CfdiStore s) => Reply.Ok(new lstVisorSATEgresosR
        {
            olstVisorSATEgresosRDetalle = Detail(s, q, "E", "lstVisorEgresosRfc").Select(Rows.Fill<olstVisorSATEgresosRDetalle>).ToList(),
            olstVisorSATEgresosRAgrupado = Group<olstVisorSATEgresosRAgrupado>(Detail(s, q, "E", "lstVisorEgresosRfc"), "EjercicioCFDI", "PeriodoCFDI"),
        }));
        api.MapPost("VisorSATPagos/SATPagosP", (Req q, CfdiStore s) => Reply.Ok(Options<olstVisorSATPagos, oVisorPagosRfc>(s, q, "P", false)));
        api.MapPost("VisorSATPagos/SATPagosR", (Req q, CfdiStore s) =>
        {
            var rows = PaymentDetail(s, q).ToList();
            return Reply.Ok(new lstVisorSATPagosR
            {
                olstVisorSATPagosRDetalle = rows.Select(Rows.Fill<olstVisorSATPagosRDetalle>).ToList(),
                olstVisorSATPagosRAgrupado = Group<olstVisorSATPagosRAgrupado>(rows, "EjercicioPago", "PeriodoPago", (t, g) =>
                {
                    var invoices = g.Select(x => s.Find((string)x["IdDocumento"])).OfType<CfdiRecord>().DistinctBy(x => x.Uuid).ToList();
                    t.CanceladosI = invoices.Count(x => x.Cancelado); t.VigentesI = invoices.Count(x => !x.Cancelado);
                }),
            });
        });
        api.MapPost("VisorSATNominas/SATNominasP", (Req q, CfdiStore s) => Reply.Ok(new olstVisorSATNominasP
        {
            lstNominaEjercicioPago = s.Of(q.Rfc).Where(x => x.R.Nomina is not null).Select(x => (x.R.Nomina!.FechaPago.Year, x.Dir)).Distinct().Order()
                .Select(x => new oNominaEjercicioPago { NominaEjercicioPago = x.Year, Tipo = x.Dir }).ToList(),
        }));
        api.MapPost("VisorSATNominas/SATNominasR", (Req q, CfdiStore s) => Reply.Ok(Payroll(Payrolls(s, q))));
        api.MapPost("VisorCFDIIngresosPPD/CfdiIngresosPPDP", (Req q, CfdiStore s) => Reply.Ok(Options<olstVisorSATIngresosPpdP, oVisorIngresosRfc>(s, q, "I", true)));
        api.MapPost("VisorCFDIIngresosPPD/CfdiIngresosPPDR", (Req q, CfdiStore s) => Reply.Ok(Ppd(s, q)));
    }

    /// <summary>Records of the taxpayer in the asked direction, types and year/period (0 = all).</summary>
    public static IEnumerable<(CfdiRecord R, string Dir)> Scope(CfdiStore s, Req q, params string[] types) =>
        s.Of(q.Rfc).Where(x => (q.Dir == "" || x.Dir == q.Dir) && (types.Length == 0 || types.Contains(x.R.TipoDeComprobante)) && q.InPeriod(x.R.Fecha));

    /// <summary>The R filter from the option lists the client echoes back (an absent or empty list keeps everything).</summary>
    private static bool Matches(Req q, CfdiRecord r, string rfcList, string forma)
    {
        static bool In(HashSet<string>? set, string v) => set is null || set.Contains(v);
        var other = r.Counterparty(q.Rfc);
        return In(q.Selected("lstSATMetodoPago", "Clave"), r.MetodoPago) && In(q.Selected("lstSATFormaPago", "Clave"), forma)
            && In(q.Selected("lstSATusoCFDI", "Clave"), r.UsoCfdi) && In(q.Selected("lstSATRegimenFiscal", "Clave"), other.Regimen)
            && In(q.Selected(rfcList, "Rfc"), other.Rfc);
    }

    private static IEnumerable<Values> Detail(CfdiStore s, Req q, string type, string rfcList) =>
        Scope(s, q, type).Where(x => Matches(q, x.R, rfcList, x.R.FormaPago)).Select(x => Rows.Values(x.R, x.Dir));

    /// <summary>One row per related document of each payment, filtered by the payment's date.</summary>
    public static IEnumerable<Values> PaymentDetail(CfdiStore s, Req q) =>
        from x in s.Of(q.Rfc).Where(x => x.R.TipoDeComprobante == "P" && (q.Dir == "" || x.Dir == q.Dir))
        from p in x.R.Pagos.Where(p => q.InPeriod(p.FechaPago) && Matches(q, x.R, "lstVisorPagosRfc", p.FormaDePagoP))
        from d in p.Doctos
        select Rows.PaymentValues(x.R, p, d, s, x.Dir);

    /// <summary>Rows grouped by year and month: counts of current and cancelled CFDI, sums of the current ones.</summary>
    public static List<T> Group<T>(IEnumerable<Values> rows, string yearKey, string periodKey, Action<T, List<Values>>? extra = null) where T : new() =>
        rows.GroupBy(d => ((int)d[yearKey], (int)d[periodKey])).OrderBy(g => g.Key).Select(g =>
        {
            var current = g.Where(d => (string)d["EstadoComprobante"] != "Cancelado").ToList();
            var uuids = (from d in g group d by (string)d["UUID"] into u select u.First()).ToList();
            var t = Rows.Fill<T>(new Values
            {
                [yearKey] = g.Key.Item1, [periodKey] = g.Key.Item2,
                ["Cancelados"] = uuids.Count(d => (string)d["EstadoComprobante"] == "Cancelado"),
                ["Vigentes"] = uuids.Count(d => (string)d["EstadoComprobante"] != "Cancelado"),
            });
            extra?.Invoke(t, g.ToList());
            return Rows.Sum(t, current);
        }).ToList();

    /// <summary>
    /// The option lists of a viewer (years by direction, payment methods, forms, uses, regimes and
    /// counterparties actually present); T and TRfc are the viewer's own DTOs, filled by name.
    /// </summary>
    private static T Options<T, TRfc>(CfdiStore s, Req q, string type, bool ppdOnly) where T : new() where TRfc : new()
    {
        var rows = s.Of(q.Rfc).Where(x => x.R.TipoDeComprobante == type && (!ppdOnly || x.R.MetodoPago == "PPD")).ToList();
        int Year(CfdiRecord r) => type == "P" && r.Pagos.Count > 0 ? r.Pagos[0].FechaPago.Year : r.Fecha.Year;
        var forms = type == "P" ? rows.SelectMany(x => x.R.Pagos.Select(p => p.FormaDePagoP)) : rows.Select(x => x.R.FormaPago);
        var values = new Values
        {
            ["lstEjercicioCFDI"] = rows.Select(x => (Year(x.R), x.Dir)).Distinct().Order().Select(x => new oEjercicioSAT { EjercicioCFDI = x.Item1, Tipo = x.Dir }).ToList(),
            ["lstSATMetodoPago"] = rows.Select(x => x.R.MetodoPago).Where(x => x != "").Distinct().Order()
                .Select(x => new oSATMetodoPago { Clave = x, Descripcion = Reply.MetodoPago.GetValueOrDefault(x, x), Filtro = x }).ToList(),
            ["lstSATFormaPago"] = forms.Where(x => x != "").Distinct().Order()
                .Select(x => new oSATFormaPago { Clave = x, Descripcion = Reply.FormaPago.GetValueOrDefault(x, x), Bancarizado = x is "01" or "99" ? "No" : "Sí", Filtro = x }).ToList(),
            ["lstSATusoCFDI"] = rows.Select(x => x.R.UsoCfdi).Where(x => x != "").Distinct().Order()
                .Select(x => new oSATusoCFDI { Clave = x, Descripcion = Reply.UsoCfdi.GetValueOrDefault(x, x), Filtro = x }).ToList(),
            ["lstSATRegimenFiscal"] = rows.Select(x => x.R.Counterparty(q.Rfc).Regimen).Where(x => x != "").Distinct().Order().Select(x =>
            {
                var (name, fisica, moral) = Reply.Regimen.GetValueOrDefault(x, (x, false, false));
                return new oSATRegimenFiscal { Clave = x, Descripcion = name, Fisica = fisica ? "Sí" : "No", Moral = moral ? "Sí" : "No", Filtro = x };
            }).ToList(),
        };
        var t = Rows.Fill<T>(values);
        var rfcs = rows.Select(x => (Other: x.R.Counterparty(q.Rfc), Year: Year(x.R), x.Dir)).DistinctBy(x => (x.Other.Rfc, x.Year, x.Dir))
            .OrderBy(x => x.Other.Rfc).ThenBy(x => x.Year)
            .Select(x => Rows.Fill<TRfc>(new Values { ["Rfc"] = x.Other.Rfc, ["Nombre"] = x.Other.Nombre, ["EjercicioPago"] = x.Year, ["Filtro"] = x.Other.Rfc, ["Tipo"] = x.Dir })).ToList();
        typeof(T).GetProperties().First(p => p.PropertyType == typeof(List<TRfc>)).SetValue(t, rfcs);
        return t;
    }

    /// <summary>Payroll CFDI of the direction whose payment date falls in the year/period.</summary>
    public static List<(CfdiRecord R, string Dir)> Payrolls(CfdiStore s, Req q) =>
        s.Of(q.Rfc).Where(x => x.R.Nomina is { } n && (q.Dir == "" || x.Dir == q.Dir) && q.InPeriod(n.FechaPago)).ToList();

    /// <summary>Header, payroll fields and the perception/deduction/other-payment columns of one receipt.</summary>
    public static Values PayrollValues(CfdiRecord r, string dir)
    {
        var n = r.Nomina!;
        var d = Rows.Values(r, dir);
        d["NominaVersion"] = n.Version; d["NominaTipoNomina"] = n.TipoNomina; d["NominaFechaPago"] = n.FechaPago;
        d["NominaEjercicioPago"] = n.FechaPago.Year; d["NominaPeriodoPago"] = n.FechaPago.Month; d["NominaDiaPago"] = n.FechaPago.Day;
        d["NominaFormaDePago"] = r.FormaPago; d["NominaFechaInicialPago"] = n.FechaInicialPago; d["NominaEjercicioInicialPago"] = n.FechaInicialPago.Year;
        d["NominaPeriodoInicialPago"] = n.FechaInicialPago.Month; d["NominaDiaInicialPago"] = n.FechaInicialPago.Day; d["NominaFechaFinalPago"] = n.FechaFinalPago;
        d["NominaEjercicioFinallPago"] = n.FechaFinalPago.Year; d["NominaPeriodoFinalPago"] = n.FechaFinalPago.Month; d["NominaDiaFinalPago"] = n.FechaFinalPago.Day;
        d["NominaNumDiasPagados"] = n.NumDiasPagados; d["NominaEmisorRegistroPatronal"] = n.RegistroPatronal; d["NominaEmisorRfcPatronOrigen"] = n.RfcPatronOrigen;
        d["NominaReceptorCURP"] = n.Curp; d["NominaReceptorNumSeguridadSocial"] = n.NumSeguridadSocial; d["NominaReceptorFechaInicioRelLaboral"] = n.FechaInicioRelLaboral;
        d["NominaReceptorEjercicioInicioRelLaboral"] = n.FechaInicioRelLaboral.Year; d["NominaReceptorPeriodoInicioRelLaboral"] = n.FechaInicioRelLaboral.Month.ToString();
        d["NominaReceptorAntigüedad"] = n.Antiguedad; d["NominaReceptorTipoContrato"] = n.TipoContrato; d["NominaReceptorSindicalizado"] = n.Sindicalizado;
        d["NominaReceptorTipoJornada"] = n.TipoJornada; d["NominaReceptorTipoRegimen"] = n.TipoRegimen; d["NominaReceptorNumEmpleado"] = n.NumEmpleado;
        d["NominaReceptorPeriodicidadPago"] = n.PeriodicidadPago; d["NominaReceptorPuesto"] = n.Puesto; d["NominaReceptorDepartamento"] = n.Departamento;
        d["NominaReceptorRiesgoPuesto"] = n.RiesgoPuesto; d["NominaReceptorBanco"] = n.Banco; d["NominaReceptorCuentaBancaria"] = n.CuentaBancaria;
        d["NominaReceptorSalarioBaseCotApor"] = n.SalarioBaseCotApor; d["NominaReceptorSalarioDiarioIntegrado"] = n.SalarioDiarioIntegrado;
        var perceptions = n.Lineas.Where(x => x.Grupo == "Percepcion").ToList();
        var deductions = n.Lineas.Where(x => x.Grupo == "Deduccion").ToList();
        d["TotalPercepciones"] = n.TotalPercepciones; d["TotalPercepcionesSueldos"] = perceptions.Where(x => x.Tipo is not ("022" or "023" or "025" or "039" or "044")).Sum(x => x.Importe);
        d["TotalPercepcionGravado"] = perceptions.Sum(x => x.Gravado); d["TotalPercepcionExento"] = perceptions.Sum(x => x.Exento);
        d["TotalOtrosPagos"] = n.Lineas.Where(x => x.Grupo == "OtroPago").Sum(x => x.Importe); d["TotalDeducciones"] = n.TotalDeducciones;
        d["TotalDeducionesOtrasDeducciones"] = deductions.Where(x => x.Tipo != "002").Sum(x => x.Importe);
        d["TotalDeducionesImpuestosRetenidos"] = deductions.Where(x => x.Tipo == "002").Sum(x => x.Importe);
        d["OtrasPercepciones_SubsidioAlEmpleoSubsidioCausado"] = n.SubsidioCausado;
        // The ~200 payroll columns are named <prefix>_<SAT key>_<description>: each line lands in the column of its key.
        foreach (var line in n.Lineas)
            foreach (var (prefix, amount) in line.Grupo switch
            {
                "Percepcion" => new[] { ("PercepcionGravado_", line.Gravado), ("PercepcionExento_", line.Exento) },
                "Deduccion" => new[] { ("OtrasDeducciones_", line.Importe) },
                _ => new[] { ("OtrasPercepciones_", line.Importe) },
            })
                foreach (var column in PayrollColumns.Where(c => c.StartsWith(prefix + line.Tipo + "_")))
                    d[column] = (d.TryGetValue(column, out var v) ? (decimal)v : 0m) + amount;
        return d;
    }

    private static readonly string[] PayrollColumns = typeof(olstVisorSATNominas).GetProperties().Select(p => p.Name).Where(x => x.Contains('_')).ToArray();

    /// <summary>Group of a payroll line, as the client's payroll view sums them.</summary>
    private static string PayrollGroup(NominaLine x) => x switch
    {
        { Grupo: "Percepcion" } => "Percepciones",
        { Grupo: "Deduccion", Tipo: "002" } => "ISR",
        { Grupo: "Deduccion" } => "Deducciones",
        { Tipo: "002" } => "Subsidio",
        _ => "OtrosPagos",
    };

    public static lstVisorSATNominasR Payroll(List<(CfdiRecord R, string Dir)> receipts)
    {
        var result = new lstVisorSATNominasR();
        foreach (var (r, dir) in receipts)
        {
            var d = PayrollValues(r, dir);
            result.olstVisorSATNominasColumnas.Add(Rows.Fill<olstVisorSATNominas>(d));
            foreach (var line in r.Nomina!.Lineas)
            {
                var a = new Values(d)
                {
                    ["ClaveSatTipo"] = line.Tipo, ["NominaClave"] = line.Clave, ["NominaConcepto"] = line.Concepto, ["Importe"] = line.Importe,
                    ["Tipo"] = line.Grupo, ["Grupo"] = PayrollGroup(line), ["SubGrupo"] = line.Grupo == "Percepcion" ? (line.Exento != 0 ? "Exento" : "Gravado") : "",
                };
                result.olstVisorSATNominasAnalitica.Add(Rows.Fill<olstVisorSATNominasD>(a));
            }
        }
        result.olstVisorSATNominasGrupos = receipts.Where(x => !x.R.Cancelado)
            .SelectMany(x => x.R.Nomina!.Lineas.Select(l => (x.R.Nomina.FechaPago, Line: l)))
            .GroupBy(x => (x.FechaPago.Year, x.FechaPago.Month, x.Line.Grupo, Group: PayrollGroup(x.Line), x.Line.Tipo, x.Line.Concepto))
            .OrderBy(g => g.Key)
            .Select(g => new olstVisorSATNominasGrupos
            {
                NominaEjercicioPago = g.Key.Year, NominaPeriodoPago = g.Key.Month, Categoria = g.Key.Grupo, Grupo = g.Key.Group,
                SubGrupo = g.Key.Grupo == "Percepcion" ? "Percepciones" : "", TipoPercepcion = g.Key.Grupo == "Percepcion" ? g.Key.Tipo : "",
                ClaveSatTipo = g.Key.Tipo, NominaConcepto = g.Key.Concepto, Importe = g.Sum(x => x.Line.Importe),
            }).ToList();
        return result;
    }

    /// <summary>
    /// PPD integration: every PPD invoice of the direction and year/period with its credit notes and
    /// payments. Credit notes and payments carry negative amounts, so a chain sums to its balance.
    /// </summary>
    public static lstVisorSATIngresosPpdR Ppd(CfdiStore s, Req q)
    {
        var mine = s.Of(q.Rfc).ToList();
        var rows = new List<Values>();
        var balances = new List<olstVisorSATInresosPPDSaldosR>();
        foreach (var (inv, dir) in Scope(s, q, "I").Where(x => x.R.MetodoPago == "PPD" && Matches(q, x.R, "lstVisorIngresosRfc", x.R.FormaPago)))
        {
            Values Link(Values d, CfdiRecord cfdi, DateTime? paid)
            {
                d["CfdiDO"] = inv.Id; d["CfdiDR"] = cfdi.Id; d["UuidO"] = inv.Uuid; d["EjercicioR"] = inv.Fecha.Year; d["PeriodoR"] = inv.Fecha.Month;
                if (paid is { } p) { d["EjercicioPago"] = p.Year; d["PeriodoPago"] = p.Month; d["DiaPago"] = p.Day; }
                d["TotalValorTipoCambio"] = (decimal)d["Total"] * cfdi.TipoCambio;
                return d;
            }
            var chain = new List<Values> { Link(Rows.Values(inv, dir), inv, null) };
            foreach (var (e, eDir) in mine.Where(x => x.R.TipoDeComprobante == "E" && x.R.Relacionados.Any(r => r.Uuid == inv.Uuid)))
                chain.Add(Link(Negate(Rows.Values(e, eDir)), e, e.Fecha));
            foreach (var (p, pDir) in mine.Where(x => x.R.TipoDeComprobante == "P"))
                foreach (var pago in p.Pagos)
                    foreach (var dr in pago.Doctos.Where(x => x.IdDocumento == inv.Uuid))
                        chain.Add(Link(Negate(Rows.PaymentValues(p, pago, dr, s, pDir)), p, pago.FechaPago));
            rows.AddRange(chain);
            var balance = Rows.Values(inv, dir);
            balance["Total"] = chain.Where(x => (string)x["EstadoComprobante"] != "Cancelado").Sum(x => (decimal)x["Total"]);
            balances.Add(Rows.Fill<olstVisorSATInresosPPDSaldosR>(Link(balance, inv, null)));
        }
        T Sum<T>(IGrouping<object, Values> g, Values key) where T : new()
        {
            var current = g.Where(x => (string)x["EstadoComprobante"] != "Cancelado").ToList();
            key["NCfdi"] = current.Select(x => (string)x["UUID"]).Distinct().Count();
            key["MontoSinImpuestos"] = current.Sum(x => Rows.Dec(x, "SubTotalNeto"));
            key["ImpuestosRetenciones"] = current.Sum(x => Rows.Dec(x, "TotalRetencionesISR") + Rows.Dec(x, "TotalRetencionesIVA") + Rows.Dec(x, "TotalRetencionesIEPS"));
            key["ImpuestosTraslados"] = current.Sum(x => Rows.Dec(x, "TotalTrasladosImpuestoIVA") + Rows.Dec(x, "TotalTrasladosImpuestoIEPS"));
            key["MontoTotal"] = current.Sum(x => Rows.Dec(x, "Total"));
            key["TotalImpuestosLocalesTrasladados"] = 0m; key["TotalImpuestosLocalesRetenidos"] = 0m;
            return Rows.Sum(Rows.Fill<T>(key), current);
        }
        return new lstVisorSATIngresosPpdR
        {
            olstVisorSATInresosPPDR = rows.Select(Rows.Fill<olstVisorSATInresosPPDR>).ToList(),
            olstVisorSATInresosPPDTipoR = rows.GroupBy(x => (object)((int)x["EjercicioR"], (int)x["PeriodoR"], (string)x["TipoDeComprobante"])).Select(g =>
            {
                var (y, m, t) = ((int, int, string))g.Key;
                return Sum<olstVisorSATInresosPPDTipoR>(g, new Values { ["EjercicioR"] = y, ["PeriodoR"] = m, ["TipoDeComprobante"] = t });
            }).ToList(),
            olstVisorSATInresosPPDTipoPeriodoR = rows.GroupBy(x => (object)((int)x["EjercicioR"], (int)x["PeriodoR"], x.TryGetValue("EjercicioPago", out var y) ? (int)y : 0, x.TryGetValue("PeriodoPago", out var m) ? (int)m : 0, (string)x["TipoDeComprobante"])).Select(g =>
            {
                var (y, m, py, pm, t) = ((int, int, int, int, string))g.Key;
                return Sum<olstVisorSATInresosPPDTipoPeriodoR>(g, new Values { ["EjercicioR"] = y, ["PeriodoR"] = m, ["EjercicioPago"] = py, ["PeriodoPago"] = pm, ["TipoDeComprobante"] = t });
            }).ToList(),
            olstVisorSATInresosPPDSaldosR = balances,
        };
    }

    private static Values Negate(Values d)
    {
        foreach (var k in d.Keys.Where(k => d[k] is decimal && k is not ("TipoCambio" or "TipoCambioP")).ToArray()) d[k] = -(decimal)d[k];
        return d;
    }
}
