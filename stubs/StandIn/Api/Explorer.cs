// Stand-in for the vendor's HTTPS API (see Program.cs): status, explorer and fiscal pre-close routes.
using CalnoTia.VisorCFDI;
using ObleNo.Contracts;
using StandIn.Store;
using Values = System.Collections.Generic.Dictionary<string, object>;

namespace StandIn.Api;

/// <summary>
/// CFDI status (status by year, pending downloads, UUID search), the CFDI explorer (fiscal detail by
/// UUID, history with one counterparty) and the fiscal pre-close, which gathers every check.
/// </summary>
public static class Explorer
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("VisorCfdiEstatus/CfdiEstatusP", (Req q, CfdiStore s) => Reply.Ok(Years(s, q)));
        api.MapPost("VisorCfdiEstatus/CfdiEstatusR", (Req q, CfdiStore s) => Reply.Ok(Status(s, q)));
        api.MapPost("VisorCfdiEstatus/CfdiEstatusPendientesDescargaR", (Req q, CfdiStore s) => Reply.Ok(Pending(s, q)));
        api.MapPost("VisorCfdiEstatus/CfdiEstatusBusquedaR", (Req q, CfdiStore s) => Reply.Ok(
            Statuses(s, q.Rfc).Where(x => x.UUID.Equals((q.UUID ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList()));
        api.MapPost("VisorCfdiEstatus/CfdiBuscarInfoFiscalUUID", (Req q, CfdiStore s) => FiscalUuid(s, q));
        api.MapPost("VisorCfdiEstatus/CfdiHistorialPorRFC", (Req q, CfdiStore s) => Reply.Ok(History(s, q)));
        api.MapPost("VisorCierreFiscal/VisorCierreFiscalP", (Req q, CfdiStore s) => Reply.Ok(Years(s, q)));
        api.MapPost("VisorCierreFiscal/VisorCierreFiscalR", (Req q, CfdiStore s) => Reply.Ok(PreClose(s, q)));
    }

    private static CfdiStatusParameters Years(CfdiStore s, Req q) => new()
    {
        lstEjercicioCFDI = Statuses(s, q.Rfc).Select(x => x.Ejercicio).Distinct().Order().Select(x => new CfdiYear { Ejercicio = x }).ToList(),
    };

    /// <summary>Status rows of every CFDI of the taxpayer: the stored ones, then SAT metadata whose XML is not stored.</summary>
    public static List<oVisorCfdiCancelados> Statuses(CfdiStore s, string rfc)
    {
        var rows = s.Of(rfc).Select(x => x.R).ToList();
        var list = rows.Select((r, i) => Rows.Status(r, rfc, i + 1)).ToList();
        list.AddRange(Metadata(s, rfc).Select((m, i) => Rows.Status(m, rfc, rows.Count + i + 1)));
        return list;
    }

    private static IEnumerable<Metadato> Metadata(CfdiStore s, string rfc) =>
        s.Estado.Metadatos.Where(m => (m.RfcEmisor.Equals(rfc, StringComparison.OrdinalIgnoreCase) || m.RfcReceptor.Equals(rfc, StringComparison.OrdinalIgnoreCase)) && s.Find(m.UUID) is null);

    /// <summary>Status rows of the year/period (0 = all), "Vigentes", "Cancelados" or all, and one cancellation process or "Todos".</summary>
    public static List<oVisorCfdiCancelados> Status(CfdiStore s, Req q) =>
        Statuses(s, q.Rfc).Where(x => q.InPeriod(new DateTime(x.Ejercicio, x.Periodo, 1))
            && (q.Estatus switch { "Vigentes" => x.Estatus == "Vigente", "Cancelados" => x.Estatus == "Cancelado", _ => true })
            && (q.EstatusProcesoCancelacion is null or "" or "Todos" || x.EstatusProcesoCancelacion == q.EstatusProcesoCancelacion)).ToList();

    /// <summary>CFDI the SAT lists for the taxpayer whose XML the store lacks.</summary>
    public static List<oVisorCfdiCancelados> Pending(CfdiStore s, Req q) =>
        Status(s, q).Where(x => s.Find(x.UUID) is null).ToList();

    private static HistorialRfcComprobante Comprobante(CfdiStore s, CfdiRecord r, Values d, string vinculo)
    {
        var c = Rows.Fill<HistorialRfcComprobante>(d);
        c.Vinculo = vinculo;
        (c.Categoria, c.RiesgoFiscal) = Fiscal.Findings(s, r).FirstOrDefault(("", ""));
        return c;
    }

    /// <summary>Explorer rows of one CFDI: one per paid document for a payment, else one row linked to what it relates.</summary>
    private static IEnumerable<HistorialRfcComprobante> Comprobantes(CfdiStore s, CfdiRecord r, string dir)
    {
        if (r.TipoDeComprobante == "P")
            return r.Pagos.SelectMany(p => p.Doctos.Select(d => Comprobante(s, r, Rows.PaymentValues(r, p, d, s, dir), d.IdDocumento)));
        return [Comprobante(s, r, Rows.Values(r, dir), r.Relacionados.Select(x => x.Uuid).FirstOrDefault() ?? "")];
    }

    private static HistorialRfcNomina Nomina(CfdiRecord r, string dir)
    {
        var d = Viewers.PayrollValues(r, dir);
        return Rows.Fill<HistorialRfcNomina>(d);
    }

    /// <summary>The CFDI of the UUID with the ones it relates to, pays or is paid or credited by.</summary>
    private static ApiReply<CfdiInfoFiscalUUIDResultado> FiscalUuid(CfdiStore s, Req q)
    {
        var r = s.Find((q.UUID ?? "").Trim());
        if (r is null || r.Direction(q.Rfc) == "") return Reply.Fail<CfdiInfoFiscalUUIDResultado>("No se encontró el UUID en los CFDI del contribuyente.");
        var family = new List<CfdiRecord> { r };
        family.AddRange(r.Relacionados.Select(x => s.Find(x.Uuid)).OfType<CfdiRecord>());
        family.AddRange(r.Pagos.SelectMany(p => p.Doctos).Select(d => s.Find(d.IdDocumento)).OfType<CfdiRecord>());
        family.AddRange(s.All.Where(x => x.Relacionados.Any(y => y.Uuid == r.Uuid) || x.Pagos.Any(p => p.Doctos.Any(d => d.IdDocumento == r.Uuid))));
        family = family.DistinctBy(x => x.Uuid).ToList();
        return Reply.Ok(new CfdiInfoFiscalUUIDResultado
        {
            Comprobantes = family.Where(x => x.Nomina is null).SelectMany(x => Comprobantes(s, x, x.Direction(q.Rfc))).ToList(),
            Nominas = family.Where(x => x.Nomina is not null).Select(x => Nomina(x, x.Direction(q.Rfc))).ToList(),
        });
    }

    /// <summary>Everything between the taxpayer and one counterparty in the date range: CFDI, links, invoice balances, payroll.</summary>
    public static HistorialRfcResultado History(CfdiStore s, Req q)
    {
        var other = (q.RfcContraparte ?? "").Trim().ToUpperInvariant();
        var to = q.FechaFin == default ? DateTime.MaxValue : q.FechaFin;
        var rows = s.Of(q.Rfc).Where(x => x.R.Counterparty(q.Rfc).Rfc == other && x.R.Fecha >= q.FechaInicio && x.R.Fecha <= to).ToList();
        var result = new HistorialRfcResultado
        {
            Comprobantes = rows.Where(x => x.R.Nomina is null).SelectMany(x => Comprobantes(s, x.R, x.Dir)).ToList(),
            Nominas = rows.Where(x => x.R.Nomina is not null).Select(x => Nomina(x.R, x.Dir)).ToList(),
        };
        foreach (var (r, dir) in rows)
        {
            HistorialRfcRelacion Link(string uuid, string kind, decimal paid, DateTime? date)
            {
                var target = s.Find(uuid);
                return new HistorialRfcRelacion
                {
                    CfdiID_Origen = r.Id, UUID_Origen = r.Uuid, Vista_Origen = dir, Estado_Origen = r.Estatus, CfdiID_Destino = target?.Id ?? 0, UUID_Destino = uuid,
                    Vista_Destino = target?.Direction(q.Rfc) ?? "", DestinoEnUniverso = target is not null && rows.Any(x => x.R.Uuid == uuid) ? "Sí" : "No",
                    MonedaP = r.Pagos.FirstOrDefault()?.MonedaP ?? "", TipoVinculo = kind, ImpPagado = paid,
                    EjercicioPago = date?.Year ?? 0, PeriodoPago = date?.Month ?? 0, DiaPago = date?.Day ?? 0,
                };
            }
            result.Relaciones.AddRange(r.Relacionados.Select(x => Link(x.Uuid, "Relación " + x.TipoRelacion, 0, null)));
            result.Relaciones.AddRange(r.Pagos.SelectMany(p => p.Doctos.Select(d => Link(d.IdDocumento, "Pago", d.ImpPagado, p.FechaPago))));
        }
        foreach (var (r, dir) in rows.Where(x => x.R.TipoDeComprobante == "I"))
        {
            var payments = s.All.Where(x => !x.Cancelado).SelectMany(x => x.Pagos.SelectMany(p => p.Doctos.Where(d => d.IdDocumento == r.Uuid).Select(d => (p.FechaPago, d.ImpPagado)))).ToList();
            var credits = s.All.Where(x => !x.Cancelado && x.TipoDeComprobante == "E" && x.Relacionados.Any(y => y.Uuid == r.Uuid)).ToList();
            var paid = r.MetodoPago == "PPD" ? payments.Sum(x => x.ImpPagado) : r.Total - credits.Sum(x => x.Total);
            var balance = r.Cancelado ? 0 : r.Total - paid - credits.Sum(x => x.Total);
            var saldo = Rows.Fill<HistorialRfcSaldoFactura>(Rows.Values(r, dir));
            saldo.PagadoComplementos = payments.Sum(x => x.ImpPagado); saldo.NumPagos = payments.Count;
            saldo.UltimoPagoAAAAMMDD = payments.Count == 0 ? 0 : int.Parse(payments.Max(x => x.FechaPago).ToString("yyyyMMdd"));
            saldo.Pagado = paid; saldo.NotasCredito = credits.Sum(x => x.Total); saldo.NumNC = credits.Count;
            saldo.MonedasDistintas = credits.Any(x => x.Moneda != r.Moneda) ? 1 : 0; saldo.Saldo = balance;
            saldo.EstatusSaldo = r.Cancelado ? "Cancelada" : balance <= 0.01m ? "Liquidada" : "Pendiente"; saldo.Vinculo = dir;
            result.Saldos.Add(saldo);
        }
        return result;
    }

    /// <summary>The fiscal pre-close of a year/period: every check of the other viewers, split by direction.</summary>
    public static FiscalPreCloseApiData PreClose(CfdiStore s, Req q)
    {
        Req Ask(string dir) => new() { RfcContribuyente = q.Rfc, TipoConsulta = dir, Ejercicio = q.Ejercicio, Periodo = q.Periodo };
        var all = Ask("");
        var duplicates = Fiscal.Duplicates(s, all);
        var providers = Fiscal.Efos(s, Ask("Recibidos"));
        var customers = Fiscal.Efos(s, Ask("Emitidos"));
        var issuedPpd = Viewers.Ppd(s, Ask("Emitidos"));
        var receivedPpd = Viewers.Ppd(s, Ask("Recibidos"));
        var transferred = Taxes.Transferred(s, all, rates: false);
        var retained = Taxes.Retained(s, all, rates: false);
        var payroll = Viewers.Payroll(Viewers.Payrolls(s, all));
        return new FiscalPreCloseApiData
        {
            lstDescargasPendientes = Pending(s, new Req { RfcContribuyente = q.Rfc, Ejercicio = q.Ejercicio, Periodo = q.Periodo }),
            lstEstatusVigentes = Status(s, new Req { RfcContribuyente = q.Rfc, Ejercicio = q.Ejercicio, Periodo = q.Periodo, Estatus = "Vigentes" }),
            lstEstatusCancelados = Status(s, new Req { RfcContribuyente = q.Rfc, Ejercicio = q.Ejercicio, Periodo = q.Periodo, Estatus = "Cancelados" }),
            lstVisorDuplicadosAcum = duplicates.lstVisorDuplicadosAcum, VisorDuplicadosAcumD = duplicates.lstVisorDuplicadosAcumD, lstVisorSATNominas = duplicates.lstVisorSATNominas,
            lstEfosAcumProv = providers.lstEfosAcum, lstEfosAcumDiarioProv = providers.lstEfosAcumDiario, lstEfosAcumDetalleProv = providers.lstEfosAcumDetalle,
            lstEfosAcumDProv = providers.lstEfosAcumD, lstEfosAcumDiarioDProv = providers.lstEfosAcumDiarioD,
            lstEfosAcumCte = customers.lstEfosAcum, lstEfosAcumDiarioCte = customers.lstEfosAcumDiario, lstEfosAcumDetalleCte = customers.lstEfosAcumDetalle,
            lstEfosAcumDCte = customers.lstEfosAcumD, lstEfosAcumDiarioDCte = customers.lstEfosAcumDiarioD,
            lstNoConformesGuiaSATREmitidos = Fiscal.Nonconforming(s, Ask("Emitidos")), lstNoConformesGuiaSATRRecibidos = Fiscal.Nonconforming(s, Ask("Recibidos")),
            lstVisorSATInresosPPDREmitidos = issuedPpd.olstVisorSATInresosPPDR, lstVisorSATInresosPPDTipoREmitidos = issuedPpd.olstVisorSATInresosPPDTipoR,
            lstVisorSATInresosPPDTipoPeriodoREmitidos = issuedPpd.olstVisorSATInresosPPDTipoPeriodoR, lstVisorSATInresosPPDSaldosREmitidos = issuedPpd.olstVisorSATInresosPPDSaldosR,
            lstVisorSATInresosPPDRRecibidos = receivedPpd.olstVisorSATInresosPPDR, lstVisorSATInresosPPDTipoRRecibidos = receivedPpd.olstVisorSATInresosPPDTipoR,
            lstVisorSATInresosPPDTipoPeriodoRecibidos = receivedPpd.olstVisorSATInresosPPDTipoPeriodoR, lstVisorSATInresosPPDSaldosRRecibidos = receivedPpd.olstVisorSATInresosPPDSaldosR,
            lstAcumuladosTras = transferred.lstAcumulados, lstVisorSATIngresosTras = transferred.lstVisorSATIngresos, lstVisorSATPagosTras = transferred.lstVisorSATPagos,
            lstAcumuladosRet = retained.lstAcumulados, lstVisorSATIngresosRet = retained.lstVisorSATIngresos,
            lstVisorSATNominasColumnas = payroll.olstVisorSATNominasColumnas, lstVisorSATNominasAnalitica = payroll.olstVisorSATNominasAnalitica,
            lstVisorSATNominasGrupos = payroll.olstVisorSATNominasGrupos,
        };
    }
}
