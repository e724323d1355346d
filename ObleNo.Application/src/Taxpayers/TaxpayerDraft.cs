/*
 * Holds an editable copy of one taxpayer record. The scalar fields are copied into settable
 * properties, while logo and certificate data are written straight into the wrapped record. Build
 * returns a fresh record, taken from a JSON round trip of the wrapped one, with the edited
 * properties applied. Revision keeps the catalog revision the draft was opened under, so a save
 * can detect that the catalog changed in between.
 */
using System.Security.Cryptography;
using CalnoTia.Objetos.Licencias;

namespace ObleNo.Application.Taxpayers;

public sealed record SelectedCertificate(string FileName, byte[] Content);

public sealed record SelectedLogo(string Path, string Preview);

public sealed class TaxpayerDraft : IDisposable
{
    private oUsuarioContribuyente source;

    internal long Revision { get; }

    internal TaxpayerDraft(oUsuarioContribuyente source, long revision)
    {
        this.source = source;
        Revision = revision;
        Rfc = source.RFC;
        Name = source.RazonSocial;
        Regime = source.Regimen;
        Ciec = source.CIEC;
        EFirmaPassword = source.eFirmaPass;
        CsdPassword = source.eSellosPass;
    }

    public int Id => source.ID;
    public string Rfc { get; set; }
    public string Name { get; set; }
    public string? Regime { get; set; }
    public string Ciec { get; set; }
    public string EFirmaPassword { get; set; }
    public string CsdPassword { get; set; }
    public string? LogoPath => source.RutaLogo;

    internal void SetLogo(string? path) => source.RutaLogo = path;
    /// <summary>
    /// Any slot not matched by the first three arms, including CsdCer, reads the CSD certificate
    /// field.
    /// </summary>
    public bool HasCertificate(CertificateSlot slot) => !string.IsNullOrEmpty(slot switch
    {
        CertificateSlot.EFirmaKey => source.eFirmaKey,
        CertificateSlot.EFirmaCer => source.eFirmaCer,
        CertificateSlot.CsdKey => source.SellosKey,
        _ => source.SellosCer
    });

    /// <summary>
    /// File bytes are stored as Base64 text. A slot value that matches no case leaves the record
    /// unchanged.
    /// </summary>
    public void SetCertificate(CertificateSlot slot, byte[] content)
    {
        var value = Convert.ToBase64String(content);
        switch (slot)
        {
            case CertificateSlot.EFirmaKey:
                source.eFirmaKey = value;
                break;
            case CertificateSlot.EFirmaCer:
                source.eFirmaCer = value;
                break;
            case CertificateSlot.CsdKey:
                source.SellosKey = value;
                break;
            case CertificateSlot.CsdCer:
                source.SellosCer = value;
                break;
        }
    }

    /// <summary>
    /// Serializing and deserializing yields a separate object, so Build never alters the wrapped
    /// record. Regime is asserted non-null because SaveAsync runs Validate before it builds.
    /// ContrasenaPFX receives the e.firma password.
    /// </summary>
    internal oUsuarioContribuyente Build()
    {
        var updated = System.Text.Json.JsonSerializer.Deserialize<oUsuarioContribuyente>(
            System.Text.Json.JsonSerializer.Serialize(source))!;
        updated.RFC = Rfc;
        updated.RazonSocial = Name;
        updated.Regimen = Regime!;
        updated.CIEC = Ciec;
        updated.eFirmaPass = EFirmaPassword;
        updated.eSellosPass = CsdPassword;
        updated.ContrasenaPFX = EFirmaPassword;
        return updated;
    }

    /// <summary>
    /// Swaps the wrapped record for an empty one and blanks three secret properties. After this,
    /// Id, LogoPath and HasCertificate read the empty record.
    /// </summary>
    public void Dispose()
    {
        source = new oUsuarioContribuyente();
        EFirmaPassword = CsdPassword = Ciec = string.Empty;
    }
}

public sealed record TaxpayerSaveResult(bool Saved, string Message);
