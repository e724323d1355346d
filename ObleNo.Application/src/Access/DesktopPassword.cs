/*
 * Provides password and device-identity helpers for the desktop sign-in. A stored password is
 * Base64 of a 16-byte random salt followed by a 32-byte PBKDF2-SHA256 key from 100,000 iterations;
 * Hash produces this and Verify parses it. ValidateNew sets the rules for new passwords, which
 * GenerateSuggested's output is built to meet.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ObleNo.Application.Access;

public static class DesktopPassword
{
    const string GeneratedCharacters="ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
    /// <summary>
    /// Lowercase hex of SHA-1 over the three values joined by '|', always 40 characters long.
    /// </summary>
    public static string HardwareIdentity(string bios,string board,string uuid)
        =>Convert.ToHexStringLower(SHA1.HashData(Encoding.ASCII.GetBytes($"{bios}|{board}|{uuid}")));
    public static bool Verify(string password,string storedHash)
    {
        byte[] raw;
        // Malformed Base64, or any length other than 48 bytes, counts as a mismatch rather than an
        // error.
        try{raw=Convert.FromBase64String(storedHash);}
        catch(FormatException){return false;}
        if(raw.Length!=48)return false;
        var expected=Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(),raw.AsSpan(0,16),100_000,HashAlgorithmName.SHA256,32);
        // The comparison time does not depend on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(expected,raw.AsSpan(16));
    }
    public static string Hash(string password)
    {
        var salt=RandomNumberGenerator.GetBytes(16);
        var key=Rfc2898DeriveBytes.Pbkdf2(password,salt,100_000,HashAlgorithmName.SHA256,32);
        return Convert.ToBase64String([..salt,..key]);
    }
    /// <summary>
    /// Up to four letters of the name, then random characters with at least one capital, small
    /// letter, digit and symbol each, so the suggestion passes ValidateNew.
    /// </summary>
    public static string GenerateSuggested(string? name)
    {
        // Only ASCII letters count, so "Ana María" gives "AnaM" and a 16-character suggestion.
        var letters=new string((name??"").Where(char.IsAsciiLetter).Take(4).ToArray());
        var characters=GeneratedCharacters.AsSpan();
        return letters+RandomNumberGenerator.GetString(characters,8)+RandomNumberGenerator.GetString(characters[..24],1)
            +RandomNumberGenerator.GetString(characters[24..49],1)+RandomNumberGenerator.GetString(characters[49..],1)+RandomNumberGenerator.GetString("#$%&*+?@",1);
    }
    public static void ValidateNew(string password,string confirmation)
    {
        password=password.Trim();
        // Rules apply to the trimmed password. [\W_] counts underscore as a symbol, and the
        // confirmation is compared after trimming too.
        if(password.Length<6||!Regex.IsMatch(password,"[a-z]")||!Regex.IsMatch(password,"[A-Z]")||!Regex.IsMatch(password,@"\d")||!Regex.IsMatch(password,@"[\W_]"))
            throw new WorkflowException("La contraseña debe tener al menos 6 caracteres, una mayúscula, una minúscula, un número y un símbolo.");
        if(password!=confirmation.Trim())throw new WorkflowException("Contraseña y confirmar contraseña no coinciden.");
    }
}
