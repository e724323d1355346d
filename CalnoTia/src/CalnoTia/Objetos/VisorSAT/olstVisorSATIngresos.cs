/*
 * Bundles six lists of small records: years, payment methods, payment forms, CFDI uses, tax
 * regimes and RFCs. The constructor creates every list empty, so a new instance can be filled or
 * read without null checks.
 */
using System.Collections.Generic;

namespace CalnoTia.Objetos.VisorSAT
{
    public class olstVisorSATIngresos
    {
        public List<oEjercicioSAT> lstEjercicioCFDI { get; set; }
        public List<oSATMetodoPago> lstSATMetodoPago { get; set; }
        public List<oSATFormaPago> lstSATFormaPago { get; set; }
        public List<oSATusoCFDI> lstSATusoCFDI { get; set; }
        public List<oSATRegimenFiscal> lstSATRegimenFiscal { get; set; }
        public List<oVisorIngresosRfc> lstVisorIngresosRfc { get; set; }

        public olstVisorSATIngresos()
        {
            lstEjercicioCFDI = new List<oEjercicioSAT>();
            lstSATMetodoPago = new List<oSATMetodoPago>();
            lstSATFormaPago = new List<oSATFormaPago>();
            lstSATusoCFDI = new List<oSATusoCFDI>();
            lstSATRegimenFiscal = new List<oSATRegimenFiscal>();
            lstVisorIngresosRfc = new List<oVisorIngresosRfc>();
        }
    }

    /// <summary>
    /// Pairs a year with a Tipo string, and nothing here prevents the same year from appearing more
    /// than once.
    /// </summary>
    public class oEjercicioSAT
    {
        public int EjercicioCFDI { get; set; }
        public string Tipo { get; set; } = string.Empty;
    }

    /// <summary>
    /// The catalog records share Clave, Descripcion and Filtro strings, all starting as
    /// string.Empty.
    /// </summary>
    public class oSATMetodoPago
    {
        public string Clave { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Filtro { get; set; } = string.Empty;
    }

    public class oSATFormaPago
    {
        public string Clave { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        /// <summary>
        /// Bancarizado, like Fisica and Moral below, is a string rather than a bool, so comparisons
        /// must match the exact text stored.
        /// </summary>
        public string Bancarizado { get; set; } = string.Empty;
        public string Filtro { get; set; } = string.Empty;
    }

    public class oSATusoCFDI
    {
        public string Clave { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Filtro { get; set; } = string.Empty;
    }

    public class oSATRegimenFiscal
    {
        public string Clave { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Fisica { get; set; } = string.Empty;
        public string Moral { get; set; } = string.Empty;
        public string Filtro { get; set; } = string.Empty;
    }

    public class oVisorIngresosRfc
    {
        public string Rfc { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// EjercicioPago is an int that reads 0 when unassigned.
        /// </summary>
        public int EjercicioPago { get; set; }
        public string Filtro { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
    }
}
