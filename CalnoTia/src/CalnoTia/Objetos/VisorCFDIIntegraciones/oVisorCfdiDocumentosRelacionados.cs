namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    /// <summary>
    /// One invoice with one of its related documents: the invoice's own fields, then the related
    /// UUID, the relation type and the status of the related document.
    /// </summary>
    public class oVisorCfdiDocumentosRelacionados
    {
        public string UUID { get; set; } = "";
        public string TipoRelacion { get; set; } = "";
        public string UUIDRelacion { get; set; } = "";
        public string EstadoComprobanteRelacion { get; set; } = "";
        public string UuidEnRelacion { get; set; } = "";
        public string EstadoComprobante { get; set; } = "";
        public string TipoDeComprobante { get; set; } = "";
        public string FechaCFDI { get; set; } = "";
        public int EjercicioCFDI { get; set; }
        public int PeriodoCFDI { get; set; }
        public string EmisorRFC { get; set; } = "";
        public string ReceptorRFC { get; set; } = "";
        public decimal Total { get; set; }
    }
}
