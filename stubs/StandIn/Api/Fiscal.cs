// Stand-in for the vendor's HTTPS API (see Program.cs): duplicates, EFOS, non-conforming, related-documents and dashboard routes.
using CalnoTia.Objetos.Dash;
using CalnoTia.Objetos.VisorCFDI;
using CalnoTia.Objetos.VisorCFDIIntegraciones;
using CalnoTia.Objetos.VisorSAT;
using StandIn.Store;
using Values = System.Collections.Generic.Dictionary<string, object>;

namespace StandIn.Api;

/// <summary>
/// The CFDI review viewers: duplicates, EFOS counterparties, CFDI not conforming to the SAT guide,
/// related documents, and the dashboard that sums them all.
/// </summary>
public static class Fiscal
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("VisorDuplicados/CfdiDuplicadosP", (Req q, CfdiStore s) => Reply.Ok(
            DuplicateGroups(s, new Req { RfcContribuyente = q.Rfc }).SelectMany(g => g).Select(x => (x.R.Fecha.Year, x.R.Fecha.Month)).Distinct().Order()
                .Select(x => new oVisorDuplicadosP { Ejercicio = x.Year, Periodo = x.Month }).ToList()));
        api.MapPost("VisorDuplicados/CfdiDuplicadosR", (Req q, CfdiStore s) => Reply.Ok(Duplicates(s, q)));
        api.MapPost("VisorEFOS/CfdiEFOSP", (Req q, CfdiStore s) => Reply.Ok(
            EfosRows(s, new Req { RfcContribuyente = q.Rfc }).Select(x => (x.R.Fecha.Year, x.R.Fecha.Month, x.Dir)).Distinct().Order()
                .Select(x => new oVisorEfosP { Ejercicio = x.Year, Periodo = x.Month, Tipo = x.Dir }).ToList()));
        api.MapPost("VisorEFOS/CfdiEFOSR", (Req q, CfdiStore s) => Reply.Ok(Efos(s, q)));
        api.MapPost("VisorCFDINoConformesGuiaSAT/CfdiNoConformesGuiaSATP", (Req q, CfdiStore s) => Reply.Ok(
            s.Of(q.Rfc).Where(x => Findings(s, x.R).Any()).Select(x => (x.R.Fecha.Year, x.R.Fecha.Month, x.R.TipoDeComprobante, x.Dir)).Distinct().Order()
                .Select(x => new oVisorCFDINoConformesGuiaSATP { EjercicioCFDI = x.Year, PeriodoCFDI = x.Month, TipoDeComprobante = x.TipoDeComprobante, Tipo = x.Dir }).ToList()));
        api.MapPost("VisorCFDINoConformesGuiaSAT/CfdiNoConformesGuiaSATR", (Req q, CfdiStore s) => Reply.Ok(Nonconforming(s, q)));
        api.MapPost("VisorCfdiDocumentosRelacionados/CfdiDocumentosRelacionadosP", (Req q, CfdiStore s) => Reply.Ok(
            s.Of(q.Rfc).Where(x => x.R.Relacionados.Count > 0).Select(x => (x.R.Fecha.Year, x.R.Fecha.Month, x.R.TipoDeComprobante, x.Dir)).Distinct().Order()
                .Select(x => new oVisorCfdiDocumentosRelacionadosP { EjercicioCFDI = x.Year, PeriodoCFDI = x.Month, TipoDeComprobante = x.TipoDeComprobante, Tipo = x.Dir }).ToList()));
        api.MapPost("VisorCfdiDocumentosRelacionados/CfdiDocumentosRelacionadosR", (Req q, CfdiStore s) => Reply.Ok(Related(s, q)));
        api.MapPost("Dash/DashP", (Req q, CfdiStore s) => Reply.Ok(new lstVisorDashP
        {
            lstPeriodicidad = s.Of(q.Rfc).GroupBy(x => x.R.Fecha.Year).OrderBy(g => g.Key)
                .Select(g => new oDashP { Ejercicio = g.Key, Periodo = g.Max(x => x.R.Fecha.Month), RfcContribuyente = q.Rfc }).ToList(),
        }));
        api.MapPost("Dash/DashR", (Req q, CfdiStore s) => Reply.Ok(Dash(s, q)));
    }

    private static bool Wanted(Req q, CfdiRecord r) => q.Types() is var t && (t.Count == 0 || t.Contains(r.TipoDeComprobante));

    /// <summary>Groups of two or more CFDI of one issuer with the same type, series and folio.</summary>
    public static IEnumerable<List<(CfdiRecord R, string Dir)>> DuplicateGroups(CfdiStore s, Req q) =>
        Viewers.Scope(s, q).Where(x => x.R.TipoDeComprobante != "N" && Wanted(q, x.R))
            .GroupBy(x => (x.Dir, x.R.EmisorRfc, x.R.TipoDeComprobante, x.R.Serie, x.R.Folio)).Where(g => g.Count() > 1).Select(g => g.ToList());

    public static lstVisorDuplicados Duplicates(CfdiStore s, Req q)
    {
        var groups = DuplicateGroups(s, q).ToList();
        // Payroll receipts count as duplicates when one employer pays one employee twice for the same period.
        var payroll = Viewers.Scope(s, q, "N").Where(x => Wanted(q, x.R))
            .GroupBy(x => (x.R.EmisorRfc, x.R.ReceptorRfc, x.R.Nomina!.FechaInicialPago, x.R.Nomina.FechaFinalPago, x.R.Nomina.TipoNomina)).Where(g => g.Count() > 1).SelectMany(g => g);
        return new lstVisorDuplicados
        {
            lstVisorDuplicadosAcum = groups.Select(g =>
            {
                var (r, dir) = g[0];
                var other = r.Counterparty(q.Rfc);
                return new oVisorDuplicadosAcum
                {
                    Ejercicio = r.Fecha.Year, Periodo = r.Fecha.Month, RfcContribuyente = q.Rfc, TipoConsulta = dir, Total = g.Sum(x => x.R.Total),
                    RFC = other.Rfc, Nombre = other.Nombre, TipoDeComprobante = r.TipoDeComprobante, Serie = r.Serie, Folio = r.Folio, NFacturas = g.Count,
                    DuplicidadClave = $"{r.EmisorRfc}|{r.TipoDeComprobante}|{r.Serie}|{r.Folio}", UUIDs = string.Join(",", g.Select(x => x.R.Uuid)),
                };
            }).ToList(),
            lstVisorDuplicadosAcumD = groups.SelectMany(g => g).Select(x => Rows.Fill<oVisorDuplicadosAcumD>(Rows.Values(x.R, x.Dir))).ToList(),
            lstVisorSATNominas = payroll.Select(x => Rows.Fill<olstVisorSATNominas>(Viewers.PayrollValues(x.R, x.Dir))).ToList(),
        };
    }

    /// <summary>CFDI (not payroll) whose counterparty is on the EFOS list, in the direction and year/period asked.</summary>
    public static IEnumerable<(CfdiRecord R, string Dir, Efos E)> EfosRows(CfdiStore s, Req q) =>
        from x in Viewers.Scope(s, q).Where(x => x.R.TipoDeComprobante != "N")
        let e = s.EfosOf(x.R.Counterparty(q.Rfc).Rfc)
        where e is not null
        select (x.R, x.Dir, e);

    private static DateTime Published(Efos e) => DateTime.TryParse(e.FechaPublicacion, out var d) ? d : DateTime.MinValue;

    public static lstVisorEfos Efos(CfdiStore s, Req q)
    {
        var rows = EfosRows(s, q).ToList();
        // "Diario" keeps the CFDI dated on or after the counterparty's publication on the list.
        var daily = rows.Where(x => x.R.Fecha >= Published(x.E)).ToList();
        static List<oVisorEfosAcum> Acum(List<(CfdiRecord R, string Dir, Efos E)> list) =>
            list.GroupBy(x => x.E.Situacion).Select(g => new oVisorEfosAcum
            { Situacion = g.Key, NCFDIs = g.Count(), NSituacion = g.Select(x => x.E.Rfc).Distinct().Count(), Monto = g.Sum(x => x.R.Total) }).ToList();
        oVisorEfosD Detail((CfdiRecord R, string Dir, Efos E) x)
        {
            var none = new DateTime(1900, 1, 1);
            var cancel = x.R.FechaCancelacion ?? none;
            return new oVisorEfosD
            {
                EjercicioCFDI = x.R.Fecha.Year, PeriodoCFDI = x.R.Fecha.Month, Dia = x.R.Fecha.Day, UUID = x.R.Uuid, RfcEmisor = x.R.EmisorRfc, NombreEmisor = x.R.EmisorNombre,
                RfcReceptor = x.R.ReceptorRfc, NombreReceptor = x.R.ReceptorNombre, RfcPac = x.R.RfcPac, FechaEmision = x.R.Fecha, FechaCertificacionSat = x.R.FechaTimbrado,
                TipoDeComprobante = x.R.TipoDeComprobante, Estatus = x.R.Estatus, FechaCancelacion = cancel, RfcContribuyente = q.Rfc, Tipo = x.Dir,
                Situacion = x.E.Situacion, FechaPublicacion = x.E.FechaPublicacion, EstatusCancelacion = x.R.EstatusCancelacion,
                EstatusProcesoCancelacion = x.R.EstatusProcesoCancelacion, EjercicioCerSat = x.R.FechaTimbrado.Year, PeriodoCerSat = x.R.FechaTimbrado.Month,
                DiaCerSat = x.R.FechaTimbrado.Day, Monto = x.R.Total, EjercicioCan = x.R.FechaCancelacion?.Year ?? 0, PeriodoCan = x.R.FechaCancelacion?.Month ?? 0,
                DiaCan = x.R.FechaCancelacion?.Day ?? 0,
            };
        }
        return new lstVisorEfos
        {
            lstEfosAcum = Acum(rows), lstEfosAcumDiario = Acum(daily),
            lstEfosAcumDetalle = rows.GroupBy(x => (x.E.Situacion, x.E.Rfc)).Select(g => new oVisorEfosAcumD
            {
                Situacion = g.Key.Situacion, RFC = g.Key.Rfc, Nombre = g.First().E.Nombre, NCFDIs = g.Count(), MontoFacturado = g.Sum(x => x.R.Total),
                FechaPubliacion = g.First().E.FechaPublicacion,
            }).ToList(),
            lstEfosAcumD = rows.Select(Detail).ToList(), lstEfosAcumDiarioD = daily.Select(Detail).ToList(),
        };
    }

    /// <summary>
    /// Findings against the SAT guide for one CFDI: (category, risk). The category texts are the
    /// ones the dashboard groups by.
    /// </summary>
    public static IEnumerable<(string Categoria, string Riesgo)> Findings(CfdiStore s, CfdiRecord r)
    {
        var kind = r.TipoDeComprobante == "E" ? "Egreso" : "Ingreso";
        if (r.TipoDeComprobante is "I" && r.MetodoPago == "PUE" && r.FormaPago == "99")
            yield return ("Ingreso con Metodo de Pago PUE y forma de pago 99", "La forma de pago 99 (Por definir) solo procede con método PPD.");
        if (r.TipoDeComprobante is "I" && r.MetodoPago == "PPD" && r.FormaPago != "99")
            yield return ("Ingreso PPD con forma de pago distinta a 99", "Con método PPD la forma de pago debe ser 99 (Por definir).");
        if (r.TipoDeComprobante is "I" or "E" && r.FormaPago == "01" && r.Total > 2000m)
            yield return ($"{kind} con forma pago 01-Efectivo es mayor a $2000.00", "Erogación en efectivo mayor a $2,000.00: no deducible (Art. 27 fr. III LISR).");
        if (r.TipoDeComprobante == "E" && r.Relacionados.Count == 0)
            yield return ("Egreso no contiene CFDIs relacionados", "La nota de crédito no relaciona el CFDI que disminuye (TipoRelacion 01).");
        if (r.TipoDeComprobante == "E" && r.MetodoPago == "PPD")
            yield return ("Egreso con Metodo de Pago PPD", "Las notas de crédito se emiten con método PUE.");
        if (r.TipoDeComprobante is "I" or "E" && Math.Abs(Rows.Dec(Rows.Values(r), "DiferenciaValidacion")) > 1)
            yield return ("Importes no cuadran", "El total no corresponde a conceptos e impuestos.");
    }

    public static List<oVisorCFDINoConformesGuiaSATR> Nonconforming(CfdiStore s, Req q) =>
        (from x in Viewers.Scope(s, q).Where(x => Wanted(q, x.R))
         from f in Findings(s, x.R)
         let d = Rows.Values(x.R, x.Dir)
         select Rows.Fill(new oVisorCFDINoConformesGuiaSATR { Categoria = f.Categoria, RiesgoFiscal = f.Riesgo }, d)).ToList();

    /// <summary>
    /// One row per relation of a CFDI of the scope, then one row (no UUIDRelacion) per CFDI of the scope
    /// that another CFDI relates to, so the map shows the origin's own data.
    /// </summary>
    public static List<oVisorCfdiDocumentosRelacionados> Related(CfdiStore s, Req q)
    {
        var scope = Viewers.Scope(s, q).Where(x => Wanted(q, x.R)).ToList();
        oVisorCfdiDocumentosRelacionados Row(CfdiRecord r, string tipo, string uuid, CfdiRecord? target, string found) => new()
        {
            UUID = r.Uuid, TipoRelacion = tipo, UUIDRelacion = uuid, EstadoComprobanteRelacion = target?.Estatus ?? "",
            UuidEnRelacion = found, EstadoComprobante = r.Estatus, TipoDeComprobante = r.TipoDeComprobante,
            FechaCFDI = Rows.Date(r.Fecha), EjercicioCFDI = r.Fecha.Year, PeriodoCFDI = r.Fecha.Month, EmisorRFC = r.EmisorRfc,
            ReceptorRFC = r.ReceptorRfc, Total = r.Total,
        };
        var related = s.All.SelectMany(x => x.Relacionados.Select(y => y.Uuid)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = (from x in scope
                    from rel in x.R.Relacionados
                    let target = s.Find(rel.Uuid)
                    select Row(x.R, rel.TipoRelacion, rel.Uuid, target, target is null ? "No" : "Sí")).ToList();
        rows.AddRange(scope.Where(x => related.Contains(x.R.Uuid)).Select(x => Row(x.R, "", "", null, "")));
        return rows;
    }

    /// <summary>A CFDI is at risk when it has a finding or its counterparty is on the EFOS list.</summary>
    private static bool Risky(CfdiStore s, CfdiRecord r, string rfc) => Findings(s, r).Any() || s.EfosOf(r.Counterparty(rfc).Rfc) is not null;

    public static lstVisorDashR Dash(CfdiStore s, Req q)
    {
        var rows = s.Of(q.Rfc).Where(x => x.R.Fecha.Year == q.Ejercicio && (q.Periodo == 0 || x.R.Fecha.Month <= q.Periodo)).ToList();
        var current = rows.Where(x => !x.R.Cancelado).ToList();
        var result = new lstVisorDashR
        {
            estatus = rows.GroupBy(x => (x.Dir, x.R.TipoDeComprobante, x.R.Fecha.Month)).OrderBy(g => g.Key).Select(g => new oDashREstatus
            { Tipo = g.Key.Dir, EfectoComprobante = g.Key.TipoDeComprobante, Periodo = g.Key.Month, Vigentes = g.Count(x => !x.R.Cancelado), Cancelados = g.Count(x => x.R.Cancelado) }).ToList(),
            // The dashboard's EFOS panels name the direction by counterparty: Clientes or Proveedores.
            efos = (from x in current let e = s.EfosOf(x.R.Counterparty(q.Rfc).Rfc) where e is not null group (x.R, e) by (x.Dir, e.Situacion) into g
                    select new oDashREFOS { Tipo = g.Key.Dir == "Emitidos" ? "Clientes" : "Proveedores", Situacion = g.Key.Situacion, nEFOS = g.Select(x => x.e.Rfc).Distinct().Count(), Monto = g.Sum(x => x.R.Total) }).ToList(),
            riesgosFiscales = (from x in current from f in Findings(s, x.R) group x by (x.R.TipoDeComprobante, f.Categoria, f.Riesgo, x.R.Fecha.Month) into g
                               select new oDashRRiesgosFiscales
                               {
                                   TipoDeComprobante = g.Key.TipoDeComprobante, Categoria = g.Key.Categoria, RiesgoFIscal = g.Key.Riesgo, Periodo = g.Key.Month,
                                   Emitidos = g.Count(x => x.Dir == "Emitidos"), Recibidos = g.Count(x => x.Dir == "Recibidos"),
                               }).ToList(),
        };
        // Income and expenses: invoices less credit notes, issued ones are income, received ones expenses.
        foreach (var g in current.Where(x => x.R.TipoDeComprobante is "I" or "E").GroupBy(x => (x.Dir, x.R.Fecha.Month)).OrderBy(g => g.Key))
        {
            decimal Sum(Func<CfdiRecord, decimal> f, bool safe) => g.Where(x => !safe || !Risky(s, x.R, q.Rfc)).Sum(x => (x.R.TipoDeComprobante == "E" ? -1 : 1) * f(x.R));
            result.ingresosGastos.Add(new oDashRIngresosGastos
            {
                Tipo = g.Key.Dir == "Emitidos" ? "Ingresos" : "Gastos", Periodo = g.Key.Month,
                SubTotal = Sum(r => r.SubTotal, false), Descuento = Sum(r => r.Descuento, false), SubTotalNeto = Sum(r => r.SubTotal - r.Descuento, false),
                SubTotalSinRiesgoF = Sum(r => r.SubTotal, true), DescuentoSinRiesgoF = Sum(r => r.Descuento, true), SubTotalNetoSinRiesgoF = Sum(r => r.SubTotal - r.Descuento, true),
            });
        }
        // Taxes: IVA/IEPS transferred and ISR/IVA/IEPS withheld on invoices, ISR withheld in payroll, withholdings in payments.
        foreach (var g in current.GroupBy(x => (x.Dir, x.R.Fecha.Month)).OrderBy(g => g.Key))
        {
            var lines = g.Select(x => (x.R, Safe: !Risky(s, x.R, q.Rfc), Sign: x.R.TipoDeComprobante == "E" ? -1m : 1m, V: Rows.Values(x.R))).ToList();
            decimal Sum(string key, bool safe, params string[] types) => lines.Where(x => types.Contains(x.R.TipoDeComprobante) && (!safe || x.Safe)).Sum(x => x.Sign * Rows.Dec(x.V, key));
            decimal Payroll(bool safe) => lines.Where(x => x.R.Nomina is not null && (!safe || x.Safe)).Sum(x => x.R.Nomina!.Lineas.Where(l => l.Grupo == "Deduccion" && l.Tipo == "002").Sum(l => l.Importe));
            decimal Paid(string tax, bool safe) => lines.Where(x => (!safe || x.Safe)).SelectMany(x => x.R.Pagos).SelectMany(p => p.Doctos).SelectMany(d => d.Retenciones).Where(t => t.Impuesto == tax).Sum(t => t.Importe);
            result.impuestos.Add(new oDashRDistribucionFiscal
            {
                Tipo = g.Key.Dir, Periodo = g.Key.Month,
                IvaT = Sum("TotalTrasladosImpuestoIVA", false, "I", "E"), IepsT = Sum("TotalTrasladosImpuestoIEPS", false, "I", "E"),
                IvaR = Sum("TotalRetencionesIVA", false, "I", "E"), IepsR = Sum("TotalRetencionesIEPS", false, "I", "E"), IsrR = Sum("TotalRetencionesISR", false, "I", "E"),
                NominaR = Payroll(false), IvaRetPag = Paid("002", false), IsrRetPag = Paid("001", false),
                IvaTSinRiesgoF = Sum("TotalTrasladosImpuestoIVA", true, "I", "E"), IepsTSinRiesgoF = Sum("TotalTrasladosImpuestoIEPS", true, "I", "E"),
                IvaRSinRiesgoF = Sum("TotalRetencionesIVA", true, "I", "E"), IepsRSinRiesgoF = Sum("TotalRetencionesIEPS", true, "I", "E"),
                IsrRSinRiesgoF = Sum("TotalRetencionesISR", true, "I", "E"), NominaRSinRiesgoF = Payroll(true),
                IvaRetPagSinRiesgoF = Paid("002", true), IsrRetPagSinRiesgoF = Paid("001", true),
            });
        }
        return result;
    }
}
