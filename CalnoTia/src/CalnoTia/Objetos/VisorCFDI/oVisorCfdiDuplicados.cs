/*
 * Plain data types for a duplicates view, with no logic in any of them: a parameter type holding
 * Ejercicio and Periodo, a container that groups three result lists, a summary row shape and a
 * wide detail row shape. Values are set from outside and read back, so any rule about what a row
 * means lives in the code that fills them. Strings default to empty, so an unset field reads as ""
 * rather than null, and numbers default to zero. The VisorSAT using lets the container reuse
 * olstVisorSATNominas from that namespace.
 */
using System.Collections.Generic;
using CalnoTia.Objetos.VisorSAT;

namespace CalnoTia.Objetos.VisorCFDI
{
    /// <summary>
    /// Holds only an Ejercicio and Periodo pair as plain ints; nothing checks their range, and a
    /// new instance carries 0 for both.
    /// </summary>
    public class oVisorDuplicadosP
    {
        public int Ejercicio { get; set; }
        public int Periodo { get; set; }
    }

    /// <summary>
    /// Groups the result lists of the view; the setters are public, so a caller can still replace
    /// any list after construction, including with null.
    /// </summary>
    public class lstVisorDuplicados
    {
        /// <summary>
        /// Creates every list empty with collection expressions, so Add works on a new instance
        /// without a null check and an empty list means no rows rather than an unset value.
        /// </summary>
        public lstVisorDuplicados()
        {
            lstVisorDuplicadosAcum = [];
            lstVisorDuplicadosAcumD = [];
            lstVisorSATNominas = [];
        }

        public List<oVisorDuplicadosAcum> lstVisorDuplicadosAcum { get; set; }
        public List<oVisorDuplicadosAcumD> lstVisorDuplicadosAcumD { get; set; }
        /// <summary>
        /// Reuses the nominas row type from the VisorSAT namespace instead of defining one here, so
        /// changes to that type show up in this container too.
        /// </summary>
        public List<olstVisorSATNominas> lstVisorSATNominas { get; set; }
    }

    /// <summary>
    /// Summary row shape that pairs identifying text fields (RfcContribuyente, TipoConsulta, RFC,
    /// Nombre, TipoDeComprobante, Serie, Folio) with a Total, the NFacturas count, a
    /// DuplicidadClave and a UUIDs string.
    /// </summary>
    public class oVisorDuplicadosAcum
    {
        public int Ejercicio { get; set; }
        public int Periodo { get; set; }
        public string RfcContribuyente { get; set; } = string.Empty;
        public string TipoConsulta { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public string RFC { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string TipoDeComprobante { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        /// <summary>
        /// NFacturas is a plain count; nothing here keeps it equal to the number of identifiers
        /// carried in UUIDs.
        /// </summary>
        public int NFacturas { get; set; }
        /// <summary>
        /// DuplicidadClave is a plain string with no format enforced by this class.
        /// </summary>
        public string DuplicidadClave { get; set; } = string.Empty;
        /// <summary>
        /// UUIDs is one string, not a collection, so how several identifiers share it depends on
        /// whoever fills it; it starts empty.
        /// </summary>
        public string UUIDs { get; set; } = string.Empty;
    }

    /// <summary>
    /// Detail row for one comprobante: its dates split into int parts, its amounts broken into tax
    /// and rate buckets, and its header text such as Serie, Folio, emisor and receptor data, UUID
    /// and Moneda.
    /// </summary>
    public class oVisorDuplicadosAcumD
    {
        /// <summary>
        /// The CFDI date and the payment date are each stored as separate Ejercicio, Periodo and
        /// Dia ints beside FechaCFDI as a string; nothing keeps the parts and the string in
        /// agreement, and unset parts are 0.
        /// </summary>
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int DiaCFDI { get; set; }
        public int EjercicioPago { get; set; }
        public int PeriodoPago { get; set; }
        public int DiaPago { get; set; }
        /// <summary>
        /// InformacionGlobalAño is an int while its companions InformacionGlobalPeriodicidad and
        /// InformacionGlobalMeses are strings further down; an unset year reads as 0.
        /// </summary>
        public int InformacionGlobalAño { get; set; }
        /// <summary>
        /// TipoCambio defaults to 0, not 1, when left unset, so a reader multiplying by it gets 0
        /// for a row that never had it filled.
        /// </summary>
        public decimal TipoCambio { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal SubTotalNeto { get; set; }
        /// <summary>
        /// Retentions follow one pattern: a Base property and an amount property for each suffix,
        /// then an OtrasTasas pair and an unsuffixed pair; the class computes none of them from the
        /// others.
        /// </summary>
        public decimal TotalRetencionesBaseISR1 { get; set; }
        public decimal TotalRetencionesISR1 { get; set; }
        public decimal TotalRetencionesBaseISR125 { get; set; }
        public decimal TotalRetencionesISR125 { get; set; }
        public decimal TotalRetencionesBaseISR21 { get; set; }
        public decimal TotalRetencionesISR21 { get; set; }
        public decimal TotalRetencionesBaseISR4 { get; set; }
        public decimal TotalRetencionesISR4 { get; set; }
        public decimal TotalRetencionesBaseISR5 { get; set; }
        public decimal TotalRetencionesISR5 { get; set; }
        public decimal TotalRetencionesBaseISR8 { get; set; }
        public decimal TotalRetencionesISR8 { get; set; }
        public decimal TotalRetencionesBaseISR10 { get; set; }
        public decimal TotalRetencionesISR10 { get; set; }
        public decimal TotalRetencionesBaseISR35 { get; set; }
        public decimal TotalRetencionesISR35 { get; set; }
        public decimal TotalRetencionesBaseISROtrasTasas { get; set; }
        public decimal TotalRetencionesISROtrasTasas { get; set; }
        public decimal TotalRetencionesBaseISR { get; set; }
        public decimal TotalRetencionesISR { get; set; }
        public decimal TotalRetencionesBaseIVA4 { get; set; }
        public decimal TotalRetencionesIVA4 { get; set; }
        /// <summary>
        /// This Base name carries an extra e while its amount partner on the next line does not, so
        /// code that matches properties by name must use the spelling as it stands.
        /// </summary>
        public decimal TotalRetencionesBaseeIVA53334 { get; set; }
        public decimal TotalRetencionesIVA53334 { get; set; }
        public decimal TotalRetencionesBaseIVA8 { get; set; }
        public decimal TotalRetencionesIVA8 { get; set; }
        public decimal TotalRetencionesBaseIVA106667 { get; set; }
        public decimal TotalRetencionesIVA106667 { get; set; }
        public decimal TotalRetencionesBaseIVA16 { get; set; }
        public decimal TotalRetencionesIVA16 { get; set; }
        public decimal TotalRetencionesBaseIVAOtrasTasas { get; set; }
        public decimal TotalRetencionesIVAOtrasTasas { get; set; }
        public decimal TotalRetencionesBaseIVA { get; set; }
        public decimal TotalRetencionesIVA { get; set; }
        public decimal TotalRetencionesBaseIEPS { get; set; }
        public decimal TotalRetencionesIEPS { get; set; }
        /// <summary>
        /// Traslados pair a Base with an Impuesto property for each suffix, but the NoObjeto,
        /// Exento and 0 buckets have only a Base property, with no amount partner.
        /// </summary>
        public decimal TotalTrasladosBaseNoObjeto { get; set; }
        public decimal TotalTrasladosBaseIVAExento { get; set; }
        public decimal TotalTrasladosBaseIVA0 { get; set; }
        public decimal TotalTrasladosBaseIVA8 { get; set; }
        public decimal TotalTrasladosImpuestoIVA8 { get; set; }
        public decimal TotalTrasladosBaseIVA16 { get; set; }
        public decimal TotalTrasladosImpuestoIVA16 { get; set; }
        public decimal TotalTrasladosBaseIVAOtrasTasas { get; set; }
        public decimal TotalTrasladosImpuestoIVAOtrasTasas { get; set; }
        public decimal TotalTrasladosBaseIVA { get; set; }
        public decimal TotalTrasladosImpuestoIVA { get; set; }
        public decimal TotalTrasladosBaseIEPSExento { get; set; }
        public decimal TotalTrasladosBaseIEPS0 { get; set; }
        public decimal TotalTrasladosBaseIEPS3 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS3 { get; set; }
        public decimal TotalTrasladosBaseIEPS6 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS6 { get; set; }
        public decimal TotalTrasladosBaseIEPS7 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS7 { get; set; }
        public decimal TotalTrasladosBaseIEPS8 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS8 { get; set; }
        public decimal TotalTrasladosBaseIEPS9 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS9 { get; set; }
        public decimal TotalTrasladosBaseIEPS25 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS25 { get; set; }
        public decimal TotalTrasladosBaseIEPS27 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS27 { get; set; }
        public decimal TotalTrasladosBaseIEPS30 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS30 { get; set; }
        public decimal TotalTrasladosBaseIEPS50 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS50 { get; set; }
        public decimal TotalTrasladosBaseIEPS53 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS53 { get; set; }
        public decimal TotalTrasladosBaseIEPS160 { get; set; }
        public decimal TotalTrasladosImpuestoIEPS160 { get; set; }
        public decimal TotalTrasladosBaseIEPSOtrasTasas { get; set; }
        public decimal TotalTrasladosImpuestoIEPSOtrasTasas { get; set; }
        /// <summary>
        /// IEPSCuota is a pair of its own, kept apart from both the rate buckets and the OtrasTasas
        /// pair.
        /// </summary>
        public decimal TotalTrasladosBaseIEPSCuota { get; set; }
        public decimal TotalTrasladosImpuestoIEPSCuota { get; set; }
        public decimal TotalTrasladosBaseIEPS { get; set; }
        public decimal TotalTrasladosImpuestoIEPS { get; set; }
        /// <summary>
        /// Local taxes are held as two single totals, one transferred and one withheld, with no
        /// per-rate breakdown.
        /// </summary>
        public decimal TotalImpuestosLocalesTrasladados { get; set; }
        public decimal TotalImpuestosLocalesRetenidos { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// ValidacionImportes and DiferenciaValidacion are plain settable decimals; this class
        /// performs no check of them against Total.
        /// </summary>
        public decimal ValidacionImportes { get; set; }
        public decimal DiferenciaValidacion { get; set; }
        public string VersionCFDI { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Folio { get; set; } = string.Empty;
        public string FechaCFDI { get; set; } = string.Empty;
        public string InformacionGlobalPeriodicidad { get; set; } = string.Empty;
        public string InformacionGlobalMeses { get; set; } = string.Empty;
        public string Exportacion { get; set; } = string.Empty;
        public string LugarExpedicion { get; set; } = string.Empty;
        public string Confirmacion { get; set; } = string.Empty;
        public string CondicionesDePago { get; set; } = string.Empty;
        public string FormaDePago { get; set; } = string.Empty;
        public string MetodoDePago { get; set; } = string.Empty;
        public string TipoDeComprobante { get; set; } = string.Empty;
        public string EmisorRFC { get; set; } = string.Empty;
        public string EmisorNombre { get; set; } = string.Empty;
        public string EmisorRegimenFiscal { get; set; } = string.Empty;
        public string EmisorFacAtrAdquiriente { get; set; } = string.Empty;
        public string ReceptorRFC { get; set; } = string.Empty;
        public string ReceptorNombre { get; set; } = string.Empty;
        public string ReceptorDomicilioFiscal { get; set; } = string.Empty;
        public string ReceptorRegimenFiscal { get; set; } = string.Empty;
        public string ReceptorUsoCFDI { get; set; } = string.Empty;
        public string ReceptorResidenciaFiscal { get; set; } = string.Empty;
        public string ReceptorNumReg { get; set; } = string.Empty;
        public string FechaTimbrado { get; set; } = string.Empty;
        /// <summary>
        /// This class imposes no uniqueness on UUID, so two detail rows can carry the same value.
        /// </summary>
        public string UUID { get; set; } = string.Empty;
        public string EstadoComprobante { get; set; } = string.Empty;
        public string Moneda { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
    }
}
