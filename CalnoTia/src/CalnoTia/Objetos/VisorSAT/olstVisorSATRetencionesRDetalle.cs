/*
 * Holds one detail row of a retention document: date, issuer, receiver, UUID and status, the
 * retention key and description, operation, taxed, exempt and retained totals, and base-and-amount
 * pairs for ISR, IVA and IEPS. Unlike the payment and payroll rows, FechaCFDI here is a DateTime
 * that stays DateTime.MinValue when not set. EjercicioCFDI and PeriodoCFDI are separate integers,
 * not derived from it.
 */
using System; 
 
namespace CalnoTia.Objetos.VisorSAT
{ 
    public sealed class olstVisorSATRetencionesRDetalle
    { 
        public DateTime FechaCFDI { get; set; } 
        public int EjercicioCFDI { get; set; } 
        public int PeriodoCFDI { get; set; } 
        public string VersionCFDI { get; set; } = ""; 
        public string Folio { get; set; } = ""; 
        public string CveRetenc { get; set; } = ""; 
        public string DescRetenc { get; set; } = ""; 
        public string EmisorRFC { get; set; } = ""; 
        public string EmisorNombre { get; set; } = ""; 
        public string ReceptorRFC { get; set; } = ""; 
        public string ReceptorNombre { get; set; } = ""; 
        public string UUID { get; set; } = ""; 
        public string EstadoComprobante { get; set; } = ""; 
        /// <summary>
        /// These totals are stored as given: MontoTotGrav plus MontoTotExent is not checked against
        /// MontoTotOperacion, and MontoTotRet is not checked against the Totales amounts.
        /// </summary>
        public decimal MontoTotOperacion { get; set; } 
        public decimal MontoTotGrav { get; set; } 
        public decimal MontoTotExent { get; set; } 
        public decimal MontoTotRet { get; set; } 
        public decimal TotalesBaseISR { get; set; } 
        public decimal TotalesImpuestoISR { get; set; } 
        public decimal TotalesBaseIVA { get; set; } 
        public decimal TotalesImpuestoIVA { get; set; } 
        public decimal TotalesBaseIEPS { get; set; } 
        public decimal TotalesImpuestoIEPS { get; set; } 
        public string TipoConsulta { get; set; } = ""; 
        public string Complemento { get; set; } = ""; 
    } 
}
