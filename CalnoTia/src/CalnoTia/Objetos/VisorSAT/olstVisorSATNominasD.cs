/*
 * Holds one payroll document line: header, issuer and receiver fields, payroll and employee
 * fields, disability days and amounts in four numbered categories, and a single concept with key,
 * description, Importe, Tipo, Grupo and SubGrupo. One object holds one concept beside a full copy
 * of the header, so a document with several concepts needs one object per concept, each repeating
 * the header. Strings default to empty and decimals to zero, so unset fields read as empty or 0
 * rather than null.
 */
using System;

namespace CalnoTia.Objetos.VisorSAT
{
    public class olstVisorSATNominasD
    {
        /// <summary>
        /// Dates appear twice: as strings such as FechaCFDI and NominaFechaPago, and as separate
        /// year, period and day integers. The class never derives one from the other.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        public int NominaEjercicioPago { get; set; }
        public int NominaPeriodoPago { get; set; }
        public int NominaDiaPago { get; set; }
        public int NominaEjercicioInicialPago { get; set; }
        public int NominaPeriodoInicialPago { get; set; }
        public int NominaDiaInicialPago { get; set; }
        public int NominaEjercicioFinallPago { get; set; }
        public int NominaPeriodoFinalPago { get; set; }
        public int NominaDiaFinalPago { get; set; }
        /// <summary>
        /// NominaNumDiasPagados is an int, so it cannot hold a fractional number of days.
        /// </summary>
        public int NominaNumDiasPagados { get; set; }
        /// <summary>
        /// This year is stored apart from NominaReceptorFechaInicioRelLaboral and is not taken from
        /// its year part.
        /// </summary>
        public int NominaReceptorEjercicioInicioRelLaboral { get; set; }
        /// <summary>
        /// Day counts per disability category are ints, while the matching Incapacidad_ amounts
        /// further down are decimals. Only the numbered suffixes link a count to its amount.
        /// </summary>
        public int IncapacidadDias_01_Riesgodetrabajo { get; set; }
        public int IncapacidadDias_02_Enfermedadengeneral { get; set; }
        public int IncapacidadDias_03_Maternidad { get; set; }
        public int IncapacidadDias_04_LicenciaPorCuidadosMedicosDeHijosDiagnosticadosConCancer { get; set; }

        public string UUID { get; set; } = "";
        public string Version { get; set; } = "";
        public string Serie { get; set; } = "";
        public string Folio { get; set; } = "";
        public string FechaCFDI { get; set; } = "";
        public string Exportacion { get; set; } = "";
        public string LugarExpedicion { get; set; } = "";
        public string Confirmacion { get; set; } = "";
        public string CondicionesDePago { get; set; } = "";
        public string FormaDePago { get; set; } = "";
        public string MetodoDePago { get; set; } = "";
        public string TipoDeComprobante { get; set; } = "";
        public string EmisorRFC { get; set; } = "";
        public string EmisorNombre { get; set; } = "";
        public string EmisorRegimenFiscal { get; set; } = "";
        public string EmisorFacAtrAdquiriente { get; set; } = "";
        public string ReceptorRFC { get; set; } = "";
        public string ReceptorNombre { get; set; } = "";
        public string ReceptorDomicilioFiscal { get; set; } = "";
        public string RegimenFiscal { get; set; } = "";
        public string ReceptorUsoCFDI { get; set; } = "";
        public string ReceptorResidenciaFiscal { get; set; } = "";
        public string ReceptorNumReg { get; set; } = "";
        public string FechaTimbrado { get; set; } = "";
        public string EstadoComprobante { get; set; } = "";
        public string Moneda { get; set; } = "";
        /// <summary>
        /// TipoCambio defaults to 0.0M, so an unset rate reads as zero.
        /// </summary>
        public decimal TipoCambio { get; set; } = 0.0M;
        /// <summary>
        /// These four are stored independently: SubTotalNeto is 90 for Subtotal 100 and Descuento
        /// 10 only if written that way.
        /// </summary>
        public decimal Subtotal { get; set; } = 0.0M;
        public decimal Descuento { get; set; } = 0.0M;
        public decimal SubTotalNeto { get; set; } = 0.0M;
        public decimal Total { get; set; } = 0.0M;
        public string NominaVersion { get; set; } = "";
        public string NominaTipoNomina { get; set; } = "";
        public string NominaFechaPago { get; set; } = "";
        public string NominaFormaDePago { get; set; } = "";
        public string NominaFechaInicialPago { get; set; } = "";
        public string NominaFechaFinalPago { get; set; } = "";
        public string NominaEmisorRegistroPatronal { get; set; } = "";
        public string NominaEmisorRfcPatronOrigen { get; set; } = "";
        public string NominaReceptorCURP { get; set; } = "";
        public string NominaReceptorNumSeguridadSocial { get; set; } = "";
        /// <summary>
        /// This is a non-nullable DateTime, so an unknown start date is DateTime.MinValue and must
        /// be tested against that, not against null.
        /// </summary>
        public DateTime NominaReceptorFechaInicioRelLaboral { get; set; } = DateTime.MinValue;
        public string NominaReceptorPeriodoInicioRelLaboral { get; set; } = "";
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
        public decimal NominaReceptorSalarioBaseCotApor { get; set; } = 0.0M;
        public decimal NominaReceptorSalarioDiarioIntegrado { get; set; } = 0.0M;
        /// <summary>
        /// One RfcLabora and one PorcentajeTiempo means an object holds at most one subcontracting
        /// entry.
        /// </summary>
        public string NominaSubContratacionRfcLabora { get; set; } = "";
        public decimal NominaSubContratacionPorcentajeTiempo { get; set; } = 0.0M;
        public decimal Incapacidad_01_Riesgodetrabajo { get; set; } = 0.0M;
        public decimal Incapacidad_02_Enfermedadengeneral { get; set; } = 0.0M;
        public decimal Incapacidad_03_Maternidad { get; set; } = 0.0M;
        public decimal Incapacidad_04_LicenciaPorCuidadosMedicosDeHijosDiagnosticadosConCancer { get; set; } = 0.0M;
        /// <summary>
        /// Tipo, Grupo and SubGrupo below are free strings with no values enforced here.
        /// </summary>
        public string ClaveSatTipo { get; set; } = "";
        public string NominaClave { get; set; } = "";
        public string NominaConcepto { get; set; } = "";
        public decimal Importe { get; set; } = 0.0M;
        public string Tipo { get; set; } = "";
        public string Grupo { get; set; } = "";
        public string SubGrupo { get; set; } = "";
        public olstVisorSATNominasD()
        { }
    }
}
