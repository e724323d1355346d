namespace CalnoTia.Objetos.VisorCFDIIntegraciones
{
    /// <summary>
    /// One invoice type (I, E, P or N) in a query filter.
    /// </summary>
    public class lstSATtipoDeComprobante
    {
        public string TipoDeComprobante { get; set; } = "";
    }
}
