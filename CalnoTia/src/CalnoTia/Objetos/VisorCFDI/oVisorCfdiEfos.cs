/*
 * Plain data types for an Efos view, with no logic in any of them: a parameter type with
 * Ejercicio, Periodo and Tipo, a container of five lists, a summary row by Situacion, a row per
 * RFC and a per-CFDI row with dates. Strings default to empty, and the three DateTime fields of
 * the per-CFDI row default to 1 January 1900.
 */
using System;
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorCFDI
{
    public class oVisorEfosP
    {
        public int Ejercicio { get; set; }
        public int Periodo { get; set; }
        public string Tipo { get; set; } = string.Empty;
    }

    public class lstVisorEfos
    {
        /// <summary>
        /// Creates all five lists empty so a new instance can be appended to without null checks;
        /// the public setters still allow replacing them.
        /// </summary>
        public lstVisorEfos()
        {
            lstEfosAcum = [];
            lstEfosAcumDiario = [];
            lstEfosAcumDetalle = [];
            lstEfosAcumD = [];
            lstEfosAcumDiarioD = [];
        }

        public List<oVisorEfosAcum> lstEfosAcum { get; set; }
        /// <summary>
        /// The plain and Diario lists share the oVisorEfosAcum row type, and the two D lists share
        /// oVisorEfosD, so each pair holds rows of the same shape.
        /// </summary>
        public List<oVisorEfosAcum> lstEfosAcumDiario { get; set; }
        public List<oVisorEfosAcumD> lstEfosAcumDetalle { get; set; }
        public List<oVisorEfosD> lstEfosAcumD { get; set; }
        public List<oVisorEfosD> lstEfosAcumDiarioD { get; set; }
    }

    public class oVisorEfosAcum
    {
        public string Situacion { get; set; } = string.Empty;
        public int NCFDIs { get; set; }
        public int NSituacion { get; set; }
        public decimal Monto { get; set; }
    }

    public class oVisorEfosAcumD
    {
        public string Situacion { get; set; } = string.Empty;
        public string RFC { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int NCFDIs { get; set; }
        public decimal MontoFacturado { get; set; }
        /// <summary>
        /// FechaPubliacion is a string, not a DateTime, and code reading it by name has to match
        /// the spelling as it stands.
        /// </summary>
        public string FechaPubliacion { get; set; } = string.Empty;
    }

    public class oVisorEfosD
    {
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public int Dia { get; set; }
        public string UUID { get; set; } = string.Empty;
        public string RfcEmisor { get; set; } = string.Empty;
        public string NombreEmisor { get; set; } = string.Empty;
        public string RfcReceptor { get; set; } = string.Empty;
        public string NombreReceptor { get; set; } = string.Empty;
        public string RfcPac { get; set; } = string.Empty;
        /// <summary>
        /// These DateTime fields start at 1 January 1900 rather than DateTime.MinValue, so an unset
        /// date reads as that day.
        /// </summary>
        public DateTime FechaEmision { get; set; } = new DateTime(1900, 1, 1);
        public DateTime FechaCertificacionSat { get; set; } = new DateTime(1900, 1, 1);
        public string TipoDeComprobante { get; set; } = string.Empty;
        public string Estatus { get; set; } = string.Empty;
        public DateTime FechaCancelacion { get; set; } = new DateTime(1900, 1, 1);
        public string RfcContribuyente { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Situacion { get; set; } = string.Empty;
        /// <summary>
        /// FechaPublicacion stays a string while the emission, certification and cancellation dates
        /// are DateTime values.
        /// </summary>
        public string FechaPublicacion { get; set; } = string.Empty;
        public string EstatusCancelacion { get; set; } = string.Empty;
        public string EstatusProcesoCancelacion { get; set; } = string.Empty;
        /// <summary>
        /// Certification and cancellation dates are also split into int parts; nothing here keeps
        /// those parts in step with the DateTime fields, and unset parts are 0.
        /// </summary>
        public int EjercicioCerSat { get; set; }
        public int PeriodoCerSat { get; set; }
        public int DiaCerSat { get; set; }
        public decimal Monto { get; set; }
        public int EjercicioCan { get; set; }
        public int PeriodoCan { get; set; }
        public int DiaCan { get; set; }
    }
}
