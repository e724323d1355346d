/*
 * Holds a document key, its origin document, the related documents and whether origin data was
 * present.
 */
namespace ObleNo.Application.Cfdi;

public sealed record RelatedDocumentChain(string Key, CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCfdiDocumentosRelacionados Origin, IReadOnlyList<CalnoTia.Objetos.VisorCFDIIntegraciones.oVisorCfdiDocumentosRelacionados> Relations, bool HasOriginData);
