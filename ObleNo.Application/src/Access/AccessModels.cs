/*
 * Plain data carriers for the access flow: a mutable registration form, result and taxpayer
 * records, and two immutable records whose flags depend on whether a text field has non-blank
 * content.
 */
using System;

namespace ObleNo.Application.Access;

public sealed class RegistrationInput
{
    public string Name { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Email2 { get; set; } = "";
    public string Password { get; set; } = "";
    public string Confirmation { get; set; } = "";
    public string Token { get; set; } = "";
    public bool RememberPassword { get; set; }
}

public sealed record AccessResult(bool Success, string Message);

public sealed record Taxpayer(int Id, string Rfc, string Name);

public sealed record AccessSupportContext(
    string DeviceId,
    string Account,
    string UserName,
    string Email,
    string LicenseType,
    int StatusId,
    DateTime ValidUntil,
    string Reason)
{
    /// <summary>
    /// True only when Reason has non-whitespace text, so a null, empty or blank Reason means no
    /// attention is needed.
    /// </summary>
    public bool RequiresAttention => !string.IsNullOrWhiteSpace(Reason);
}

public sealed record LicenseEnrollmentSnapshot(
    bool ExistingLicense,
    string Account,
    string UserName,
    string LicenseType,
    string Email,
    DateTime ValidUntil)
{
    /// <summary>
    /// A blank Account marks the snapshot unavailable, which is the case for Empty below.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(Account);

    /// <summary>
    /// A single shared instance with ValidUntil set to DateTime.MinValue.
    /// </summary>
    public static LicenseEnrollmentSnapshot Empty { get; } = new(false, "", "", "", "", default);
}
