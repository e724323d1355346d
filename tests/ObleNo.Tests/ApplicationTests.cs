using System.Text;
using CalnoTia.Objetos.Dash;
using ObleNo.Application.Access;
using ObleNo.Application.Cfdi;
using ObleNo.Application.Tools;
using ObleNo.Contracts;

namespace ObleNo.Tests;

// Rules of ObleNo.Application that the jobs rest on: licence routes, passwords, SAT metadata,
// DIOT amounts and the dashboard projections.
public class LicenseAccessPolicyTests
{
    [Fact]
    public void Plus_licence_is_refused_cloud_routes_and_RequireCloud_throws()
    {
        Assert.False(LicenseAccessPolicy.CanAccessRoute("Plus", "impuestos/diot"));
        // RequireCloud throws for a Plus session, and the message names the licence.
        var error = Assert.Throws<WorkflowException>(() => LicenseAccessPolicy.RequireCloud(SessionTests.SignedIn("Plus"), "DIOT"));
        Assert.Contains("Plus", error.Message);
    }

    [Fact]
    public void Cloud_licence_reaches_cloud_routes()
    {
        // The licence name is matched after trimming, so " Cloud " counts as Cloud.
        Assert.True(LicenseAccessPolicy.CanAccessRoute(" Cloud ", "impuestos/diot"));
        LicenseAccessPolicy.RequireCloud(SessionTests.SignedIn("Cloud"), "DIOT");
    }

    [Fact]
    public void Routes_outside_the_cloud_list_are_open_to_any_licence()
    {
        Assert.Null(LicenseAccessPolicy.FeatureForRoute("contribuyentes"));
        // A route outside the cloud list has no feature, so even a null licence may open it.
        Assert.True(LicenseAccessPolicy.CanAccessRoute(null, "contribuyentes"));
    }

    [Fact]
    public void Routes_are_matched_without_slashes_query_or_case()
    {
        // The leading and trailing slashes, the query, the fragment and upper case are all
        // ignored, so this still maps to the DIOT feature.
        Assert.Equal("DIOT", LicenseAccessPolicy.FeatureForRoute("/Impuestos/DIOT/?ejercicio=2025#tabla")?.Title);
        // The dash route is a cloud route even with a query, so Plus is refused.
        Assert.False(LicenseAccessPolicy.CanAccessRoute("Plus", "/dash?seleccion=2"));
    }
}

public class DesktopPasswordTests
{
    [Fact]
    public void Hash_verifies_only_the_same_password()
    {
        var hash = DesktopPassword.Hash("Clave#2025");
        Assert.True(DesktopPassword.Verify("Clave#2025", hash));
        // Verification is case-sensitive.
        Assert.False(DesktopPassword.Verify("clave#2025", hash));
        // Hashing the same password twice gives different strings, so each hash carries its own
        // random part.
        Assert.NotEqual(hash, DesktopPassword.Hash("Clave#2025"));
    }

    [Fact]
    public void Malformed_hash_fails_verification()
    {
        // Input that is not base64, or decodes to bytes that do not match, gives false rather than
        // an exception.
        Assert.False(DesktopPassword.Verify("Clave#2025", "no es base64!"));
        Assert.False(DesktopPassword.Verify("Clave#2025", Convert.ToBase64String(new byte[32])));
    }

    [Fact]
    public void ValidateNew_rejects_weak_and_mismatched_passwords()
    {
        // The all-lowercase candidate fails with a message mentioning "al menos 6". A mismatched
        // confirmation fails with "no coinciden".
        Assert.Contains("al menos 6", Assert.Throws<WorkflowException>(() => DesktopPassword.ValidateNew("clave#2025", "clave#2025")).Message);
        Assert.Contains("no coinciden", Assert.Throws<WorkflowException>(() => DesktopPassword.ValidateNew("Clave#2025", "Clave#2026")).Message);
        // This pair is accepted even though the first value carries spaces at both ends.
        DesktopPassword.ValidateNew(" Clave#2025 ", "Clave#2025");
    }
}

public class SatMetadataParserTests
{
    const string Rfc = "AAA010101AAA";
    const string Header = "Uuid~RfcEmisor~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion";

    /// <summary>
    /// Builds a twelve-column row in Header order; amount and cancellation date can be overridden.
    /// </summary>
    static string Row(string uuid, string issuer, string receiver, string amount = "1160.50", string cancelled = "") =>
        $"{uuid}~{issuer}~Emisor~{receiver}~Receptor~PAC010101AAA~2025-03-01 10:00:00~2025-03-01 10:05:00~{amount}~I~1~{cancelled}";

    static Task<SatMetadataDocument> Parse(params string[] lines) =>
        SatMetadataParser.ParseAsync(new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines))), new LocalFile("metadata.txt", "metadata.txt", 0), Rfc, CancellationToken.None);

    [Fact]
    public async Task Received_file_keeps_valid_rows_and_counts_skipped_ones()
    {
        var document = await Parse(
            " uuid ~" + Header[5..] + "~Extra",
            Row("U1", "BBB020202BBB", Rfc),
            Row("U2", "CCC030303CCC", Rfc, "99.50", "2025-03-02 09:00:00"),
            "",
            Row("U3", "BBB020202BBB", Rfc, "1160,50"),
            "U4~BBB020202BBB~corta");

        Assert.Equal("Recibidos", document.Direction);
        Assert.Equal(["U1", "U2"], document.Rows.Select(x => x.UUID));
        Assert.Equal(2, document.SkippedRows);
        // The total adds only kept rows: 1160.50 + 99.50 = 1260.
        Assert.Equal(1260m, document.Total);
        // An empty FechaCancelacion becomes 1900-01-01 rather than a missing date.
        Assert.Equal(new DateTime(1900, 1, 1), document.Rows[0].FechaCancelacion);
    }

    [Fact]
    public async Task File_issued_by_the_taxpayer_is_Emitidos()
    {
        // The direction is Emitidos when the taxpayer is the issuer of the rows; it is Recibidos
        // when the taxpayer is the receiver.
        Assert.Equal("Emitidos", (await Parse(Header, Row("U1", Rfc, "BBB020202BBB"))).Direction);
    }

    [Theory]
    [InlineData("vacío")]
    [InlineData("encabezados", "Uuid~RfcEmisor~NombreEmisor", "U1~AAA010101AAA~X")]
    [InlineData("encabezados", "RfcEmisor~Uuid~NombreEmisor~RfcReceptor~NombreReceptor~RfcPac~FechaEmision~FechaCertificacionSat~Monto~EfectoComprobante~Estatus~FechaCancelacion")]
    [InlineData("registros", Header, "U1~AAA010101AAA~Emisor~BBB020202BBB~Receptor~PAC~01/03/2025~2025-03-01 10:05:00~10~I~1~")]
    [InlineData("no corresponde al RFC", Header, "U1~BBB020202BBB~Emisor~CCC030303CCC~Receptor~PAC~2025-03-01 10:00:00~2025-03-01 10:05:00~10~I~1~")]
    [InlineData("no corresponde al RFC", Header, "U1~AAA010101AAA~Emisor~AAA010101AAA~Receptor~PAC~2025-03-01 10:00:00~2025-03-01 10:05:00~10~I~1~")]
    public async Task Unusable_files_are_rejected(string message, params string[] lines)
    {
        var error = await Assert.ThrowsAsync<WorkflowException>(() => Parse(lines));
        Assert.Contains(message, error.Message);
    }
}

public class DiotCalculationTests
{
    [Fact]
    public void Paid_acts_net_returns_and_vat_splits_into_creditable_and_not()
    {
        var row = new DiotRow
        {
            VA_Base16 = 1000, VA_DevDescBon16 = -150,
            VA_ActosPagadosFronteraNorte = -200, VA_DevDescBonFronteraNorte = 50,
            VA_Import16 = 100,
            SA_IVA16 = 160, SA_FronteraNorte8 = 8, SA_IVAImportIntang16 = 2,
            NA_Proporción16 = 10, NA_NoObjetoActImportBienesIntang16 = 5, NA_PorActExentasActFronteraSur = 1
        };
        // The expected paid-acts figure is 900, written as 850 - 50 + 100.
        Assert.Equal(850m - 50m + 100m, DiotCalculations.PaidActs(row));
        // Creditable VAT adds the SA_ amounts: 160 + 8 + 2 = 170.
        Assert.Equal(170m, DiotCalculations.CreditableVat(row));
        // Non-creditable VAT adds the NA_ amounts: 10 + 5 + 1 = 16.
        Assert.Equal(16m, DiotCalculations.NonCreditableVat(row));
    }

    [Fact]
    public void Third_party_is_the_rfc_then_the_foreign_id_then_the_issuer()
    {
        // DT_RFC wins when it is not blank and is returned trimmed.
        Assert.Equal("XAXX010101000", DiotCalculations.ThirdPartyId(new DiotRow { DT_RFC = " XAXX010101000 ", DT_IdFiscal = "TAX-1", EmisorRFC = "BBB" }));
        // If DT_RFC is blank, DT_IdFiscal is used; failing both, the trimmed EmisorRFC is used.
        Assert.Equal("TAX-1", DiotCalculations.ThirdPartyId(new DiotRow { DT_RFC = " ", DT_IdFiscal = "TAX-1", EmisorRFC = "BBB" }));
        Assert.Equal("BBB", DiotCalculations.ThirdPartyId(new DiotRow { EmisorRFC = " BBB " }));
    }

    [Fact]
    public void Result_counts_documents_and_groups_by_trimmed_value()
    {
        // UUIDs "A" and "a" count as one document, so there are 3 documents. The third parties are
        // XAXX010101000 (from DT_RFC in one row, EmisorRFC in the other), BBB020202BBB and TAX-1.
        // Only one row has a RiskFiscal value.
        var result = new DiotResult(2025, 3,
        [
            new() { UUID = "A", DT_TipoTercero = "Nacional", DT_RFC = "XAXX010101000", VA_Base16 = 1000, RiesgoFiscal = "EFOS" },
            new() { UUID = "a", DT_TipoTercero = " nacional ", EmisorRFC = "XAXX010101000", VA_Base16 = 500 },
            new() { UUID = "B", EmisorRFC = "BBB020202BBB", VA_Base16 = 200 },
            new() { UUID = "C", DT_TipoTercero = "Extranjero", DT_IdFiscal = "TAX-1", VA_Import16 = 2000, DA_IVARetenido = 4 }
        ]);

        Assert.Equal((3, 3, 1), (result.Documents, result.ThirdParties, result.Risks));
        // Paid acts are 1000 + 500 + 200 + 2000 = 3700; the only withheld VAT is 4.
        Assert.Equal((3700m, 4m), (result.PaidActs, result.WithheldVat));
        Assert.Equal(
            [new DiotGroup("Extranjero", 1, 1, 2000), new DiotGroup("Nacional", 1, 1, 1500), new DiotGroup("Sin clasificar", 1, 1, 200)],
            result.ThirdPartyTypes);
    }

    [Fact]
    public void Document_falls_back_to_the_selected_period_and_flags_risk()
    {
        var own = DiotCalculations.Document(new DiotRow { EjercicioCFDI = 2024, PeriodoCFDI = 11, RiesgoFiscal = "EFOS" }, 2025, 3);
        var fallback = DiotCalculations.Document(new DiotRow(), 2025, 3);
        // A row with its own year and period keeps them, and a RiesgoFiscal value marks it at
        // risk.
        Assert.Equal((2024, 11, "Con riesgo fiscal"), (own.Ejercicio, own.Periodo, own.Estatus));
        // A row with no year or period takes the selected 2025/3 and is Vigente.
        Assert.Equal((2025, 3, "Vigente"), (fallback.Ejercicio, fallback.Periodo, fallback.Estatus));
    }
}

public class DashboardProjectionTests
{
    /// <summary>
    /// Builds one period's dashboard: income and a negative expense, one Emitidos status row, IVA
    /// for both directions with a negative withheld IVA, and one risk row.
    /// </summary>
    static lstVisorDashR Period(int period, decimal income, decimal expense, int current, int cancelled, int risks) => new()
    {
        ingresosGastos = [new() { Tipo = "Ingresos", Periodo = period, SubTotalNeto = income }, new() { Tipo = "Gastos", Periodo = period, SubTotalNeto = expense }],
        estatus = [new() { Tipo = "Emitidos", Periodo = period, Vigentes = current, Cancelados = cancelled }],
        impuestos = [new() { Tipo = "Emitidos", Periodo = period, IvaT = 160, IvaR = -10 }, new() { Tipo = "Recibidos", Periodo = period, IvaT = 64 }],
        riesgosFiscales = [new() { Periodo = period, Emitidos = risks, Recibidos = 1 }]
    };

    [Fact]
    public void FiscalDistribution_keeps_each_tax_apart()
    {
        var metrics = DashboardProjection.FiscalDistribution([new() { Tipo = "Emitidos", IvaT = 160, IepsT = 30, IvaRetPag = 5, IsrR = 10 }]);
        // The first value is 165 = 160 IvaT + 5 IvaRetPag. IEPS (30) and ISR (10) stay separate
        // values.
        Assert.Equal([165m, 30m, 10m], metrics.Take(3).Select(x => x.Value));
    }

    [Fact]
    public void ComparePeriods_reads_each_period_and_puts_warnings_first()
    {
        var compared = Period(2, 1200, -400, 10, 3, 1);
        // This extra period-1 income row sits in the compared set, and the expected values show it
        // is ignored because only period 2 is read from that set.
        compared.ingresosGastos.Add(new() { Tipo = "Ingresos", Periodo = 1, SubTotalNeto = 99999 });

        var view = DashboardProjection.ComparePeriods(Period(1, 1000, -400, 10, 1, 2), compared, new(2025, 1, 2025, 2));

        // The base values are income 1000, expense 400 (sign removed from -400), result 600, then
        // 10 current and 1 cancelled.
        Assert.Equal([1000m, 400m, 600m, 10m, 1m], view.Financial.Select(x => x.BaseValue));
        // The fiscal base values are 160 issued IVA, 64 received IVA, 10 withheld (from -10), and
        // risks 2 issued + 1 received = 3.
        Assert.Equal([160m, 64m, 10m, 3m], view.Fiscal.Select(x => x.BaseValue));
        Assert.Equal(
            [("CFDI cancelados", "warning"), ("Ingresos netos", "positive"), ("Resultado", "positive"), ("Riesgos fiscales", "positive")],
            view.Findings.Select(x => (x.Title, x.Tone)));
        Assert.StartsWith("aumentó", view.Findings[0].Detail);
        Assert.StartsWith("disminuyó", view.Findings[3].Detail);
    }

    [Fact]
    public void ComparePeriods_without_changes_gives_one_neutral_finding()
    {
        var view = DashboardProjection.ComparePeriods(Period(1, 1000, -400, 10, 1, 2), Period(2, 1000, -400, 10, 1, 2), new(2025, 1, 2025, 2));
        // Identical periods give exactly one neutral "Sin variaciones" finding.
        Assert.Equal(("Sin variaciones", "neutral"), (view.Findings.Single().Title, view.Findings.Single().Tone));
    }

    [Fact]
    public void CancellationRate_is_cancelled_over_current_within_the_year()
    {
        oDashREstatus[] rows =
        [
            new() { Tipo = "Emitidos", Periodo = 1, Vigentes = 4, Cancelados = 2 },
            new() { Tipo = "Emitidos", Periodo = 13, Vigentes = 100, Cancelados = 100 },
            new() { Tipo = "Recibidos", Periodo = 1, Vigentes = 0, Cancelados = 5 }
        ];
        // Only periods 1 to 12 count, so the period-13 row is left out: 2 cancelled over 4 current
        // gives 0.5.
        Assert.Equal(0.5m, DashboardProjection.CancellationRate(rows, "Emitidos"));
        // With zero current CFDI, the rate is 0 instead of a division by zero.
        Assert.Equal(0m, DashboardProjection.CancellationRate(rows, "Recibidos"));
    }

    [Fact]
    public void RiskCategoryRanking_folds_aliases_and_drops_empty_categories()
    {
        oDashRRiesgosFiscales[] rows =
        [
            new() { Categoria = "Metodo de Pago PUE y forma de pago 99 en Ingreso", Recibidos = 2 },
            new() { Categoria = "CFDI con Metodo de Pago PUE y forma de pago 99", Recibidos = 3 },
            new() { Categoria = "La forma pago 01-Efectivo es mayor a $2000.00 en Ingreso", Recibidos = 4 },
            new() { Categoria = "La forma pago 01-Efectivo es mayor a $2000.00 en Pago", Recibidos = 1 },
            new() { Categoria = " Categoría libre ", Emitidos = 9 },
            new() { Categoria = "", Recibidos = 50 }
        ];
        Assert.Equal(
            [new DashboardMetric("PUE-99 Ingreso", 5), new DashboardMetric("Efectivo >$2000 Ingreso", 4), new DashboardMetric("Efectivo >$2000 Pago", 1)],
            DashboardProjection.RiskCategoryRanking(rows, received: true));
        // For issued CFDI only the trimmed free category has a count; rows whose issued count is
        // zero do not appear.
        Assert.Equal([new DashboardMetric("Categoría libre", 9)], DashboardProjection.RiskCategoryRanking(rows, received: false));
    }

    [Fact]
    public void IncomeChart_balances_expenses_and_rejects_unknown_fields()
    {
        oDashRIngresosGastos[] rows = [new() { Tipo = "Ingresos", Periodo = 1, SubTotalNeto = 1000 }, new() { Tipo = "Gastos", Periodo = 1, SubTotalNeto = -400 }];
        var chart = DashboardProjection.IncomeChart(rows, "SubTotalNeto");
        Assert.Equal(["Ingresos", "Gastos", "Saldo"], chart.Select(x => x.Label));
        // Gastos is charted as 400 from -400, and Saldo is 1000 - 400 = 600 at the first position
        // and 0 at the second.
        Assert.Equal((400m, 600m, 0m), (chart[1].Values[0], chart[2].Values[0], chart[2].Values[1]));
        // Naming a field that holds no amount, such as Tipo, throws a WorkflowException.
        Assert.Throws<WorkflowException>(() => DashboardProjection.IncomeChart(rows, "Tipo"));
    }
}
