/*
 * A flat, mutable record for one payroll receipt in Mexico's CFDI electronic invoicing scheme. It
 * holds the receipt header, issuer and receiver data, and stamp data. It also carries every field
 * of the payroll complement: payment dates, employee data, incapacity days and amounts,
 * perceptions split into exempt and taxed parts, other payments, deductions and totals. Each
 * concept code gets its own named property, so a receipt's lines are spread across columns rather
 * than kept as a list. No member computes, validates or cross-checks any other, so the class holds
 * whatever its filler assigns.
 */
using System;
namespace CalnoTia.Objetos.VisorSAT
{
    /// <summary>
    /// Every string starts as an empty string rather than null, and every decimal and int starts at
    /// zero. So a freshly created instance can be read or bound without null checks. In return, an
    /// untouched field and one explicitly set to empty or zero look the same.
    /// </summary>
    public class olstVisorSATNominas
    {
        /// <summary>
        /// Left empty by default, so an empty value here is the only sign in the row itself that no
        /// receipt identifier was assigned.
        /// </summary>
        public string UUID { get; set; } = "";
        public string Version { get; set; } = "";
        public string Serie { get; set; } = "";
        public string Folio { get; set; } = "";
        /// <summary>
        /// The date is kept as text, while its year, month and day sit in the three int properties
        /// below. Nothing here parses the text into them, so whoever fills the row must set both
        /// forms and keep them in step.
        /// </summary>
        public string FechaCFDI { get; set; } = "";
        /// <summary>
        /// Zero is the default and no real year, period or day is zero, so zero can serve as "not
        /// set" for these three.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        public string Exportacion { get; set; } = "";
        public string LugarExpedicion { get; set; } = "";
        public string Confirmacion { get; set; } = "";
        public string CondicionesDePago { get; set; } = "";
        /// <summary>
        /// This is the receipt-level payment form. The payroll complement has its own
        /// NominaFormaDePago further down, and the two are stored independently.
        /// </summary>
        public string FormaDePago { get; set; } = "";
        public string MetodoDePago { get; set; } = "";
        public string TipoDeComprobante { get; set; } = "";
        /// <summary>
        /// Issuer block: tax id, name, tax regime and the extra issuer attribute, all as raw text
        /// with no format check.
        /// </summary>
        public string EmisorRFC { get; set; } = "";
        public string EmisorNombre { get; set; } = "";
        public string EmisorRegimenFiscal { get; set; } = "";
        public string EmisorFacAtrAdquiriente { get; set; } = "";
        /// <summary>
        /// Receiver block. RegimenFiscal, a few lines down, belongs to this block by position even
        /// though its name carries no Receptor prefix.
        /// </summary>
        public string ReceptorRFC { get; set; } = "";
        public string ReceptorNombre { get; set; } = "";
        public string ReceptorDomicilioFiscal { get; set; } = "";
        public string RegimenFiscal { get; set; } = "";
        public string ReceptorUsoCFDI { get; set; } = "";
        public string ReceptorResidenciaFiscal { get; set; } = "";
        public string ReceptorNumReg { get; set; } = "";
        /// <summary>
        /// The stamping moment is stored as text, not DateTime. Sorting or comparing rows by it
        /// compares strings, which only matches chronological order when every value uses the same
        /// fixed-width format.
        /// </summary>
        public string FechaTimbrado { get; set; } = "";
        /// <summary>
        /// The receipt status is plain text. Nothing restricts it to a set of values, so
        /// comparisons against it must match the exact text the filler stored.
        /// </summary>
        public string EstadoComprobante { get; set; } = "";
        public string Moneda { get; set; } = "";
        /// <summary>
        /// The default is 0, not 1. A row whose exchange rate is never set therefore turns any
        /// amount multiplied by it into zero, for example 500.00 × 0 = 0.
        /// </summary>
        public decimal TipoCambio { get; set; } = 0.0M;
        /// <summary>
        /// Subtotal, Descuento, SubTotalNeto and Total are four independent values. For a subtotal
        /// of 1000.00 with a 150.00 discount, SubTotalNeto stays 0 until a caller stores 850.00 in
        /// it.
        /// </summary>
        public decimal Subtotal { get; set; } = 0.0M;
        public decimal Descuento { get; set; } = 0.0M;
        public decimal SubTotalNeto { get; set; } = 0.0M;
        public decimal Total { get; set; } = 0.0M;

        // Atributos del complemento Nomina.
        public string NominaVersion { get; set; } = "";
        /// <summary>
        /// Start of the payroll complement's own attributes. They are kept separately from the
        /// header fields above even where the concept overlaps.
        /// </summary>
        public string NominaTipoNomina { get; set; } = "";
        /// <summary>
        /// As with the receipt date, the payment date is text and its year, period and day are
        /// separate ints. The same split repeats for the initial and final payment dates below.
        /// </summary>
        public string NominaFechaPago { get; set; } = "";
        public int NominaEjercicioPago { get; set; }
        public int NominaPeriodoPago { get; set; }
        public int NominaDiaPago { get; set; }
        public string NominaFormaDePago { get; set; } = "";
        public string NominaFechaInicialPago { get; set; } = "";
        public int NominaEjercicioInicialPago { get; set; }
        public int NominaPeriodoInicialPago { get; set; }
        public int NominaDiaInicialPago { get; set; }
        public string NominaFechaFinalPago { get; set; } = "";
        /// <summary>
        /// Year of the final payment date, used under this exact name. It pairs with
        /// NominaPeriodoFinalPago and NominaDiaFinalPago.
        /// </summary>
        public int NominaEjercicioFinallPago { get; set; }
        public int NominaPeriodoFinalPago { get; set; }
        public int NominaDiaFinalPago { get; set; }
        /// <summary>
        /// An int, so a fractional number of paid days such as 7.5 cannot be stored unless the
        /// caller rounds it first.
        /// </summary>
        public int NominaNumDiasPagados { get; set; }

        /// <summary>
        /// Employer registration and origin-employer tax id from the complement's issuer node, both
        /// as free text.
        /// </summary>
        public string NominaEmisorRegistroPatronal { get; set; } = "";
        public string NominaEmisorRfcPatronOrigen { get; set; } = "";

        /// <summary>
        /// Employee identity and employment data from the complement's receiver node. Most of it is
        /// kept as text codes exactly as read.
        /// </summary>
        public string NominaReceptorCURP { get; set; } = "";
        public string NominaReceptorNumSeguridadSocial { get; set; } = "";
        /// <summary>
        /// DateTime.MinValue marks "no start date", since a DateTime cannot be null. Any age or
        /// seniority arithmetic on an unset row would measure from that minimum date.
        /// </summary>
        public DateTime NominaReceptorFechaInicioRelLaboral { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The start year is an int while the matching period just below is a string, so the two
        /// parts of the same start date are typed differently.
        /// </summary>
        public int NominaReceptorEjercicioInicioRelLaboral { get; set; }
        public string NominaReceptorPeriodoInicioRelLaboral { get; set; } = "";
        /// <summary>
        /// Seniority is held as raw text, not as a number or TimeSpan. Comparing or summing it
        /// needs parsing by the consumer.
        /// </summary>
        public string NominaReceptorAntigüedad { get; set; } = "";
        public string NominaReceptorTipoContrato { get; set; } = "";
        public string NominaReceptorSindicalizado { get; set; } = "";
        public string NominaReceptorTipoJornada { get; set; } = "";
        public string NominaReceptorTipoRegimen { get; set; } = "";
        public string NominaReceptorNumEmpleado { get; set; } = "";
        public string NominaReceptorPeriodicidadPago { get; set; } = "";
        public string NominaReceptorPuesto { get; set; } = "";
        public string NominaReceptorDepartamento { get; set; } = "";
        public string NominaReceptorRiesgoPuesto { get; set; } = "";
        public string NominaReceptorBanco { get; set; } = "";
        public string NominaReceptorCuentaBancaria { get; set; } = "";
        /// <summary>
        /// Decimal amounts for the contribution base salary and the integrated daily salary, both
        /// starting at zero.
        /// </summary>
        public decimal NominaReceptorSalarioBaseCotApor { get; set; } = 0.0M;
        public decimal NominaReceptorSalarioDiarioIntegrado { get; set; } = 0.0M;
        /// <summary>
        /// Only one subcontracting pair fits in a row. If a receipt names several subcontracted tax
        /// ids, this row can hold just one of them with its time percentage.
        /// </summary>
        public string NominaSubContratacionRfcLabora { get; set; } = "";
        public decimal NominaSubContratacionPorcentajeTiempo { get; set; } = 0.0M;

        /// <summary>
        /// Incapacity days per incapacity type, one int per type code 01 to 04. Each pairs with the
        /// decimal amount of the same code below.
        /// </summary>
        public int IncapacidadDias_01_Riesgodetrabajo { get; set; }
        public int IncapacidadDias_02_Enfermedadengeneral { get; set; }
        public int IncapacidadDias_03_Maternidad { get; set; }
        public int IncapacidadDias_04_LicenciaPorCuidadosMedicosDeHijosDiagnosticadosConCancer { get; set; }

        /// <summary>
        /// Incapacity amounts for the same four type codes as the day counts above. Days and amount
        /// for one type are not linked, so one may be set without the other.
        /// </summary>
        public decimal Incapacidad_01_Riesgodetrabajo { get; set; } = 0.0M;
        public decimal Incapacidad_02_Enfermedadengeneral { get; set; } = 0.0M;
        public decimal Incapacidad_03_Maternidad { get; set; } = 0.0M;
        public decimal Incapacidad_04_LicenciaPorCuidadosMedicosDeHijosDiagnosticadosConCancer { get; set; } = 0.0M;

        /// <summary>
        /// Each perception code has an exempt and a taxed property. For a 1000.00 salary line with
        /// 0 exempt, only PercepcionGravado_001 holds 1000.00. The code's total is never stored on
        /// its own and would be the sum of the pair.
        /// </summary>
        public decimal PercepcionExento_001_SueldosSalariosRayasyJornales { get; set; } = 0.0M;
        public decimal PercepcionGravado_001_SueldosSalariosRayasyJornales { get; set; } = 0.0M;
        /// <summary>
        /// A receipt with no year-end bonus leaves both of these at 0.0M, which looks the same as a
        /// bonus line reported with zero amounts.
        /// </summary>
        public decimal PercepcionExento_002_GratificaciónAnual_Aguinaldo { get; set; } = 0.0M;
        public decimal PercepcionGravado_002_GratificaciónAnual_Aguinaldo { get; set; } = 0.0M;
        public decimal PercepcionExento_003_PTU { get; set; } = 0.0M;
        public decimal PercepcionGravado_003_PTU { get; set; } = 0.0M;
        public decimal PercepcionExento_004_ReembolsoDeGastosMédicosDentalesyHospitalarios { get; set; } = 0.0M;
        public decimal PercepcionGravado_004_ReembolsoDeGastosMédicosDentalesyHospitalarios { get; set; } = 0.0M;
        public decimal PercepcionExento_005_FondodeAhorro { get; set; } = 0.0M;
        public decimal PercepcionGravado_005_FondodeAhorro { get; set; } = 0.0M;
        public decimal PercepcionExento_006_CajaDeAhorro { get; set; } = 0.0M;
        public decimal PercepcionGravado_006_CajaDeAhorro { get; set; } = 0.0M;
        public decimal PercepcionExento_009_ContribucionesaCargodelTrabajadorPagadasPorElPatron { get; set; } = 0.0M;
        public decimal PercepcionGravado_009_ContribucionesaCargodelTrabajadorPagadasPorElPatron { get; set; } = 0.0M;
        public decimal PercepcionExento_010_PremiosPorPuntualidad { get; set; } = 0.0M;
        public decimal PercepcionGravado_010_PremiosPorPuntualidad { get; set; } = 0.0M;
        public decimal PercepcionExento_011_PrimaDeSeguroDeVida { get; set; } = 0.0M;
        public decimal PercepcionGravado_011_PrimaDeSeguroDeVida { get; set; } = 0.0M;
        public decimal PercepcionExento_012_SegurodeGastosMédicosMayores { get; set; } = 0.0M;
        public decimal PercepcionGravado_012_SegurodeGastosMédicosMayores { get; set; } = 0.0M;
        public decimal PercepcionExento_013_CuotasSindicalesPagadasporelPatron { get; set; } = 0.0M;
        public decimal PercepcionGravado_013_CuotasSindicalesPagadasporelPatron { get; set; } = 0.0M;
        public decimal PercepcionExento_014_SubsidiosPorIncapacidad { get; set; } = 0.0M;
        public decimal PercepcionGravado_014_SubsidiosPorIncapacidad { get; set; } = 0.0M;
        public decimal PercepcionExento_015_BecasParaTrabajadoresyoHijos { get; set; } = 0.0M;
        public decimal PercepcionGravado_015_BecasParaTrabajadoresyoHijos { get; set; } = 0.0M;
        public decimal PercepcionExento_019_HorasExtra { get; set; } = 0.0M;
        public decimal PercepcionGravado_019_HorasExtra { get; set; } = 0.0M;
        public decimal PercepcionExento_020_PrimaDominical { get; set; } = 0.0M;
        public decimal PercepcionGravado_020_PrimaDominical { get; set; } = 0.0M;
        public decimal PercepcionExento_021_PrimaVacacional { get; set; } = 0.0M;
        public decimal PercepcionGravado_021_PrimaVacacional { get; set; } = 0.0M;
        public decimal PercepcionExento_022_PrimaPorAntigüedad { get; set; } = 0.0M;
        public decimal PercepcionGravado_022_PrimaPorAntigüedad { get; set; } = 0.0M;
        /// <summary>
        /// Separation payments are split into exempt and taxed here. The separation details further
        /// down (years of service, last salary, accumulable and non-accumulable income, total paid)
        /// are stored apart from this pair.
        /// </summary>
        public decimal PercepcionExento_023_PagosPorSeparacion { get; set; } = 0.0M;
        public decimal PercepcionGravado_023_PagosPorSeparacion { get; set; } = 0.0M;
        public decimal PercepcionExento_024_SeguroDeRetiro { get; set; } = 0.0M;
        public decimal PercepcionGravado_024_SeguroDeRetiro { get; set; } = 0.0M;
        public decimal PercepcionExento_025_Indemnizaciones { get; set; } = 0.0M;
        public decimal PercepcionGravado_025_Indemnizaciones { get; set; } = 0.0M;
        public decimal PercepcionExento_026_ReembolsoPorFuneral { get; set; } = 0.0M;
        public decimal PercepcionGravado_026_ReembolsoPorFuneral { get; set; } = 0.0M;
        public decimal PercepcionExento_027_CuotasDeSeguridadSocialPagadasPorElPatron { get; set; } = 0.0M;
        public decimal PercepcionGravado_027_CuotasDeSeguridadSocialPagadasPorElPatron { get; set; } = 0.0M;
        public decimal PercepcionExento_028_Comisiones { get; set; } = 0.0M;
        public decimal PercepcionGravado_028_Comisiones { get; set; } = 0.0M;
        public decimal PercepcionExento_029_ValesDeDespensa { get; set; } = 0.0M;
        public decimal PercepcionGravado_029_ValesDeDespensa { get; set; } = 0.0M;
        public decimal PercepcionExento_030_ValesDeRestaurante { get; set; } = 0.0M;
        public decimal PercepcionGravado_030_ValesDeRestaurante { get; set; } = 0.0M;
        public decimal PercepcionExento_031_ValesDeGasolina { get; set; } = 0.0M;
        public decimal PercepcionGravado_031_ValesDeGasolina { get; set; } = 0.0M;
        public decimal PercepcionExento_032_ValesDeRopa { get; set; } = 0.0M;
        public decimal PercepcionGravado_032_ValesDeRopa { get; set; } = 0.0M;
        public decimal PercepcionExento_033_AyudaParaRenta { get; set; } = 0.0M;
        public decimal PercepcionGravado_033_AyudaParaRenta { get; set; } = 0.0M;
        public decimal PercepcionExento_034_AyudaParaArticulosEscolares { get; set; } = 0.0M;
        public decimal PercepcionGravado_034_AyudaParaArticulosEscolares { get; set; } = 0.0M;
        public decimal PercepcionExento_035_AyudaParaAnteojos { get; set; } = 0.0M;
        public decimal PercepcionGravado_035_AyudaParaAnteojos { get; set; } = 0.0M;
        public decimal PercepcionExento_036_AyudaParaTransporte { get; set; } = 0.0M;
        public decimal PercepcionGravado_036_AyudaParaTransporte { get; set; } = 0.0M;
        public decimal PercepcionExento_037_AyudaParaGastosDeFuneral { get; set; } = 0.0M;
        public decimal PercepcionGravado_037_AyudaParaGastosDeFuneral { get; set; } = 0.0M;
        public decimal PercepcionExento_038_OtrosIngresosPorSalarios { get; set; } = 0.0M;
        public decimal PercepcionGravado_038_OtrosIngresosPorSalarios { get; set; } = 0.0M;
        public decimal PercepcionExento_039_JubilacionesPensionesOHaberesDeRetiro { get; set; } = 0.0M;
        public decimal PercepcionGravado_039_JubilacionesPensionesOHaberesDeRetiro { get; set; } = 0.0M;
        public decimal PercepcionExento_044_JubilacionesPensionesOHaberesDeRetiroEnParcialidades { get; set; } = 0.0M;
        public decimal PercepcionGravado_044_JubilacionesPensionesOHaberesDeRetiroEnParcialidades { get; set; } = 0.0M;
        public decimal PercepcionExento_045_IngresosEnAccionesOTitulosValorQueRepresentanBienes { get; set; } = 0.0M;
        public decimal PercepcionGravado_045_IngresosEnAccionesOTitulosValorQueRepresentanBienes { get; set; } = 0.0M;
        public decimal PercepcionExento_046_IngresosAsimiladosASalarios { get; set; } = 0.0M;
        public decimal PercepcionGravado_046_IngresosAsimiladosASalarios { get; set; } = 0.0M;
        public decimal PercepcionExento_047_AlimentacionDiferenteALosEstablecidosEnElArt94ultimoParrafoLISR { get; set; } = 0.0M;
        public decimal PercepcionGravado_047_AlimentacionDiferenteALosEstablecidosEnElArt94ultimoParrafoLISR { get; set; } = 0.0M;
        public decimal PercepcionExento_048_Habitacion { get; set; } = 0.0M;
        public decimal PercepcionGravado_048_Habitacion { get; set; } = 0.0M;
        public decimal PercepcionExento_049_PremiosPorAsistencia { get; set; } = 0.0M;
        public decimal PercepcionGravado_049_PremiosPorAsistencia { get; set; } = 0.0M;
        public decimal PercepcionExento_050_Viaticos { get; set; } = 0.0M;
        public decimal PercepcionGravado_050_Viaticos { get; set; } = 0.0M;
        /// <summary>
        /// The exempt and taxed names for code 051 do not end identically. Any code that reaches
        /// these properties by name, such as reflection or column mapping, must use each spelling
        /// exactly.
        /// </summary>
        public decimal PercepcionExento_051_PagosPorGratificacionesPrimasCompensacionesRecompensasUOtrosAExTrabajadoresDerivadosDeJubilacionEnParcia { get; set; } = 0.0M;
        public decimal PercepcionGravado_051_PagosPorGratificacionesPrimasCompensacionesRecompensasUOtrosAExTrabajadoresDerivadosDeJubilacionEnParcial { get; set; } = 0.0M;
        public decimal PercepcionExento_052_PagosExTrabJubilacionParcialidadesPorEjecucionResolucion { get; set; } = 0.0M;
        public decimal PercepcionGravado_052_PagosExTrabJubilacionParcialidadesPorEjecucionResolucion { get; set; } = 0.0M;
        public decimal PercepcionExento_053_PagosExTrabJubilacionSolaExhibicionPorEjecucionResolucion { get; set; } = 0.0M;
        public decimal PercepcionGravado_053_PagosExTrabJubilacionSolaExhibicionPorEjecucionResolucion { get; set; } = 0.0M;

        /// <summary>
        /// Years of service is an int, while the remaining separation and indemnity values are
        /// decimals. All five start at zero.
        /// </summary>
        public int PercepcionSeparacionIndemnizacionNumAñosServicio { get; set; } = 0;
        public decimal PercepcionSeparacionIndemnizacionUltimoSueldoMensualOrdinario { get; set; } = 0.0M;
        public decimal PercepcionSeparacionIndemnizacionIngresoAcumulable { get; set; } = 0.0M;
        public decimal PercepcionSeparacionIndemnizacionIngresoNoAcumulable { get; set; } = 0.0M;
        public decimal PercepcionSeparacionIndemnizacionTotalPagado { get; set; } = 0.0M;

        /// <summary>
        /// Other payments hold a single amount per code, with no exempt or taxed split, unlike the
        /// perceptions above.
        /// </summary>
        public decimal OtrasPercepciones_001_ReintegroDeISRPagadoEnExceso_SiempreQueNoHayaSidoEnteradoAlSAT { get; set; } = 0.0M;
        /// <summary>
        /// This holds the employment subsidy actually delivered. The caused subsidy is stored in
        /// the next property, so the two can differ within one row.
        /// </summary>
        public decimal OtrasPercepciones_002_SubsidioParaElEmpleo_EfectivamenteEntregadoAlTrabajador { get; set; } = 0.0M;
        public decimal OtrasPercepciones_SubsidioAlEmpleoSubsidioCausado { get; set; } = 0.0M;
        public decimal OtrasPercepciones_003_Viaticos_EntregadosAlTrabajador { get; set; } = 0.0M;
        public decimal OtrasPercepciones_004_AplicacionDeSaldoAFavorPorCompensacionAnual { get; set; } = 0.0M;
        public decimal OtrasPercepciones_005_ReintegroDeISRRetenidoEnExcesoDeEjercicioAnterior_SiempreQueNoHayaSidoEnteradoAlSAT { get; set; } = 0.0M;
        public decimal OtrasPercepciones_006_AlimentosEnBienes_ServiciosDeComedorYComida_Art94ultimoParrafoLISR { get; set; } = 0.0M;
        public decimal OtrasPercepciones_007_ISRAjustadoPorSubsidio { get; set; } = 0.0M;
        public decimal OtrasPercepciones_008_SubsidioEfectivamenteEntregadoNoCorrespondia_AjusteCierreMesRelacionApnd7GuiaNomina { get; set; } = 0.0M;
        public decimal OtrasPercepciones_009_ReembolsoDeDescuentosEfectuadosParaElCreditoDeVivienda { get; set; } = 0.0M;
        public decimal OtrasPercepciones_999_PagosDistintosALosListadosYQueNoDebenConsiderarseComoIngresoPorSueldosSalariosOIngresosAsimilados { get; set; } = 0.0M;
        /// <summary>
        /// Compensation of favourable balances uses three decimals. The year is held as a decimal
        /// like the amounts, so it must be converted if used as a year.
        /// </summary>
        public decimal OtrasPercepciones_CompensacionSaldosAFavorAño { get; set; } = 0.0M;
        public decimal OtrasPercepciones_CompensacionSaldosAFavorSaldoAFavor { get; set; } = 0.0M;
        public decimal OtrasPercepciones_CompensacionSaldosAFavorRemanenteSalFav { get; set; } = 0.0M;

        /// <summary>
        /// Each deduction code has a single amount, ISR code 002 included. Nothing here sums them
        /// into the deduction totals further down.
        /// </summary>
        public decimal OtrasDeducciones_001_SeguridadSocial { get; set; } = 0.0M;
        public decimal OtrasDeducciones_002_ISR { get; set; } = 0.0M;
        public decimal OtrasDeducciones_003_AportacionesARetiroCesantiaEnEdadAvanzadaYVejez { get; set; } = 0.0M;
        public decimal OtrasDeducciones_004_Otros { get; set; } = 0.0M;
        public decimal OtrasDeducciones_005_AportacionesAFondoDeVivienda { get; set; } = 0.0M;
        public decimal OtrasDeducciones_006_DescuentoPorIncapacidad { get; set; } = 0.0M;
        public decimal OtrasDeducciones_007_PensionAlimenticia { get; set; } = 0.0M;
        public decimal OtrasDeducciones_008_Renta { get; set; } = 0.0M;
        public decimal OtrasDeducciones_009_PrestamosProvenientesDelFondoNacionalDeLaViviendaParaLosTrabajadores { get; set; } = 0.0M;
        public decimal OtrasDeducciones_010_PagoPorCreditoDeVivienda { get; set; } = 0.0M;
        public decimal OtrasDeducciones_011_PagoDeAbonosINFONACOT { get; set; } = 0.0M;
        public decimal OtrasDeducciones_012_AnticipoDeSalarios { get; set; } = 0.0M;
        public decimal OtrasDeducciones_013_PagosHechosConExcesoAlTrabajador { get; set; } = 0.0M;
        public decimal OtrasDeducciones_014_Errores { get; set; } = 0.0M;
        public decimal OtrasDeducciones_015_Perdidas { get; set; } = 0.0M;
        public decimal OtrasDeducciones_016_Averias { get; set; } = 0.0M;
        public decimal OtrasDeducciones_017_AdquisicionDeArticulosProducidosPorLaEmpresaOEstablecimiento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_018_CuotasParaLaConstitucionYFomentoDeSociedadesCooperativasYDeCajasDeAhorro { get; set; } = 0.0M;
        public decimal OtrasDeducciones_019_CuotasSindicales { get; set; } = 0.0M;
        public decimal OtrasDeducciones_020_Ausencia_Ausentismo { get; set; } = 0.0M;
        public decimal OtrasDeducciones_021_CuotasObreroPatronales { get; set; } = 0.0M;
        public decimal OtrasDeducciones_022_ImpuestosLocales { get; set; } = 0.0M;
        public decimal OtrasDeducciones_023_AportacionesVoluntarias { get; set; } = 0.0M;
        /// <summary>
        /// Codes 024 onward are adjustments to earlier perceptions. Several come as exempt and
        /// taxed pairs mirroring the perception codes, for example aguinaldo in 024 and 025.
        /// </summary>
        public decimal OtrasDeducciones_024_AjusteEnGratificacionAnual_AguinaldoExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_025_AjusteEnGratificacionAnual_AguinaldoGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_026_AjusteEnParticipacionDeLosTrabajadoresEnLasUtilidadesPTUExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_027_AjusteEnParticipacionDeLosTrabajadoresEnLasUtilidadesPTUGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_028_AjusteEnReembolsoDeGastosMedicosDentalesYHospitalariosExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_029_AjusteEnFondoDeAhorroExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_030_AjusteEnCajaDeAhorroExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_031_AjusteEnContribucionesACargoDelTrabajadorPagadasPorElPatronExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_032_AjusteEnPremiosPorPuntualidadGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_033_AjusteEnPrimaDeSeguroDeVidaExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_034_AjusteEnSeguroDeGastosMedicosMayoresExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_035_AjusteEnCuotasSindicalesPagadasPorElPatronExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_036_AjusteEnSubsidiosPorIncapacidadExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_037_AjusteEnBecasParaTrabajadoresYOHijosExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_038_AjusteEnHorasExtraExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_039_AjusteEnHorasExtraGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_040_AjusteEnPrimaDominicalExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_041_AjusteEnPrimaDominicalGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_042_AjusteEnPrimaVacacionalExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_043_AjusteEnPrimaVacacionalGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_044_AjusteEnPrimaPorAntigüedadExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_045_AjusteEnPrimaPorAntigüedadGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_046_AjusteEnPagosPorSeparacionExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_047_AjusteEnPagosPorSeparacionGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_048_AjusteEnSeguroDeRetiroExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_049_AjusteEnIndemnizacionesExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_050_AjusteEnIndemnizacionesGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_051_AjusteEnReembolsoPorFuneralExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_052_AjusteEnCuotasDeSeguridadSocialPagadasPorElPatronExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_053_AjusteEnComisionesGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_054_AjusteEnValesDeDespensaExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_055_AjusteEnValesDeRestauranteExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_056_AjusteEnValesDeGasolinaExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_057_AjusteEnValesDeRopaExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_058_AjusteEnAyudaParaRentaExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_059_AjusteEnAyudaParaArticulosEscolaresExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_060_AjusteEnAyudaParaAnteojosExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_061_AjusteEnAyudaParaTransporteExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_062_AjusteEnAyudaParaGastosDeFuneralExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_063_AjusteEnOtrosIngresosPorSalariosExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_064_AjusteEnOtrosIngresosPorSalariosGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_065_AjusteEnJubilacionesPensionesOHaberesDeRetiroEnUnaSolaExhibicionExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_066_AjusteEnJubilacionesPensionesOHaberesDeRetiroEnUnaSolaExhibicionGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_067_AjusteEnPagosPorSeparacionAcumulable { get; set; } = 0.0M;
        public decimal OtrasDeducciones_068_AjusteEnPagosPorSeparacionNoAcumulable { get; set; } = 0.0M;
        public decimal OtrasDeducciones_069_AjusteEnJubilacionesPensionesOHaberesDeRetiroEnParcialidadesExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_070_AjusteEnJubilacionesPensionesOHaberesDeRetiroEnParcialidadesGravado { get; set; } = 0.0M;
        /// <summary>
        /// This adjustment targets the delivered employment subsidy. Its counterpart under other
        /// payments is code 002 above.
        /// </summary>
        public decimal OtrasDeducciones_071_AjusteEnSubsidioParaElEmpleo_EfectivamenteEntregadoAlTrabajador { get; set; } = 0.0M;
        public decimal OtrasDeducciones_072_AjusteEnIngresosEnAccionesOTitulosValorQueRepresentanBienesExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_073_AjusteEnIngresosEnAccionesOTitulosValorQueRepresentanBienesGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_074_AjusteEnAlimentacionExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_075_AjusteEnAlimentacionGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_076_AjusteEnHabitacionExento { get; set; } = 0.0M;
        public decimal OtrasDeducciones_077_AjusteEnHabitacionGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_078_AjusteEnPremiosPorAsistencia { get; set; } = 0.0M;
        public decimal OtrasDeducciones_079_AjusteEnPagosDistintosALosListadosYQueNoDebenConsiderarseComoIngresoPorSueldosSalariosOIngresosAsimilados { get; set; } = 0.0M;
        public decimal OtrasDeducciones_080_AjusteEnViaticosGravados { get; set; } = 0.0M;
        public decimal OtrasDeducciones_081_AjusteEnViaticos_EntregadosAlTrabajador { get; set; } = 0.0M;
        public decimal OtrasDeducciones_082_AjusteEnFondoDeAhorroGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_083_AjusteEnCajaDeAhorroGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_084_AjusteEnPrimaDeSeguroDeVidaGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_085_AjusteEnSeguroDeGastosMedicosMayoresGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_086_AjusteEnSubsidiosPorIncapacidadGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_087_AjusteEnBecasParaTrabajadoresYOHijosGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_088_AjusteEnSeguroDeRetiroGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_089_AjusteEnValesDeDespensaGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_090_AjusteEnValesDeRestauranteGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_091_AjusteEnValesDeGasolinaGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_092_AjusteEnValesDeRopaGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_093_AjusteEnAyudaParaRentaGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_094_AjusteEnAyudaParaArticulosEscolaresGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_095_AjusteEnAyudaParaAnteojosGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_096_AjusteEnAyudaParaTransporteGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_097_AjusteEnAyudaParaGastosDeFuneralGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_098_AjusteEnOtrosIngresosPorSalariosGravado { get; set; } = 0.0M;
        public decimal OtrasDeducciones_099_AjusteaIngresosPorSueldosySalariosGravados { get; set; } = 0.0M;
        public decimal OtrasDeducciones_100_AjusteEnViáticosExentos { get; set; } = 0.0M;
        public decimal OtrasDeducciones_101_ISRRetenidoDeEjercicioAnterior { get; set; } = 0.0M;
        public decimal OtrasDeducciones_102_Ajuste_Gratif_Primas_Compensaciones_RecompensasaExtrabajPorJubilacionParcial_Gravados { get; set; } = 0.0M;
        public decimal OtrasDeducciones_103_AjustePagosaExtrabajJubilacionParcialPorResolucionJudicial_laudo_Gravados { get; set; } = 0.0M;
        public decimal OtrasDeducciones_104_AjustePagosaExtrabajJubilacionParciaPorResolucionJudicial_laudo_Exentos { get; set; } = 0.0M;
        public decimal OtrasDeducciones_105_AjustePagosaExtrabajJubilacionUnaSolaExhibicionPorResolucionJudicial_laudo_Gravados { get; set; } = 0.0M;
        public decimal OtrasDeducciones_106_AjustePagosaExtrabajJubilacionUnaSolaExhibicionPorResolucionJudicial_laudo_Exentos { get; set; } = 0.0M;
        /// <summary>
        /// Last deduction code in the row. It adjusts the caused subsidy, which is kept in
        /// OtrasPercepciones_SubsidioAlEmpleoSubsidioCausado.
        /// </summary>
        public decimal OtrasDeducciones_107_AjusteAlSubsidioCausado { get; set; } = 0.0M;

        /// <summary>
        /// The totals are stored, not computed. A row whose perception pairs add to 1000.00 still
        /// reports 0 here unless the filler also sets this value.
        /// </summary>
        public decimal TotalPercepciones { get; set; } = 0.0M;
        /// <summary>
        /// Sub-totals of perceptions by group: salaries, separation or indemnity, and retirement or
        /// pension. They are independent of the per-code properties.
        /// </summary>
        public decimal TotalPercepcionesSueldos { get; set; } = 0.0M;
        public decimal TotalPercepcionesSeparacionIndemnizacion { get; set; } = 0.0M;
        public decimal TotalPercepcionesTotalJubilacionPensionRetiro { get; set; } = 0.0M;
        /// <summary>
        /// Taxed and exempt perception totals, each stored as given. Neither is derived from the
        /// Gravado or Exento properties above.
        /// </summary>
        public decimal TotalPercepcionGravado { get; set; } = 0.0M;
        public decimal TotalPercepcionExento { get; set; } = 0.0M;
        /// <summary>
        /// Total of other payments, held apart from TotalPercepciones and never added to it here.
        /// </summary>
        public decimal TotalOtrosPagos { get; set; } = 0.0M;

        /// <summary>
        /// Overall deductions total. The two totals below split it into other deductions and
        /// withheld taxes, and nothing here makes them add up to this value.
        /// </summary>
        public decimal TotalDeducciones { get; set; } = 0.0M;

        public decimal TotalDeducionesOtrasDeducciones { get; set; } = 0.0M;
        public decimal TotalDeducionesImpuestosRetenidos { get; set; } = 0.0M;

        /// <summary>
        /// This is not a receipt field but a text carried alongside the row. Like the other strings
        /// it starts empty, and any meaning depends on the code that sets and reads it.
        /// </summary>
        public string TipoConsulta { get; set; } = "";
    }
}
