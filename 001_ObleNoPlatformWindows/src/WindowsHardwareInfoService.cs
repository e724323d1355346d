using System.Management;
using System.Runtime.Versioning;
using ObleNo.Application.Access;

namespace ObleNo.Platform.Windows;

/// <summary>
/// The device id sent to the API: a hash of the BIOS serial, the board serial and the SMBIOS UUID,
/// read through WMI.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareInfoService : IHardwareInfoService
{
    public Task<string> GetDesktopIdentityAsync(CancellationToken cancellationToken) => Task.Run(() =>
        DesktopPassword.HardwareIdentity(
            Read("Win32_BIOS", "SerialNumber"),
            Read("Win32_BaseBoard", "SerialNumber"),
            Read("Win32_ComputerSystemProduct", "UUID")), cancellationToken);

    private static string Read(string wmiClass, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(x => x[property]?.ToString()?.Trim()).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
    }
}
