/*
 * Data shapes for a support mail request: text fields plus a list of attachments, each carrying
 * its file content as a Base64 string.
 */
using System.Collections.Generic;

namespace ObleNo.Contracts.Support
{
    public sealed class SupportMailRequest
    {
        public string Mac { get; set; } = "";
        public string Solicitud { get; set; } = "";
        public string Comentario { get; set; } = "";
        /// <summary>
        /// Starts empty, so a request without attachments has zero items instead of null.
        /// </summary>
        public List<SupportMailAttachment> Adjuntos { get; set; } = new();
    }

    public sealed class SupportMailAttachment
    {
        public string NombreArchivo { get; set; } = "";
        public string ContenidoBase64 { get; set; } = "";
        public string ContentType { get; set; } = "application/octet-stream";
    }
}
