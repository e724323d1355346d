using System.Management;
using System.Runtime.Versioning;
using ObleNo.Application.Access;

namespace ObleNo.Platform.Windows;

/// <summary>
/// The device id sent to the API: a hash of the BIOS serial, the board serial and the SMBIOS UUID,
/// read through WMI (on another system, from the same SMBIOS fields under /sys/class/dmi/id).
/// </summary>
public sealed class WindowsHardwareInfoService : IHardwareInfoService
{
    public Task<string> GetDesktopIdentityAsync(CancellationToken cancellationToken) => Task.Run(() =>
        DesktopPassword.HardwareIdentity(
            Read("Win32_BIOS", "SerialNumber", "product_serial"),
            Read("Win32_BaseBoard", "SerialNumber", "board_serial"),
            Read("Win32_ComputerSystemProduct", "UUID", "product_uuid")), cancellationToken);

    private static string Read(string wmiClass, string property, string dmiField)
    {
        if (OperatingSystem.IsWindows()) return ReadWmi(wmiClass, property);
        try { return File.ReadAllText(Path.Combine("/sys/class/dmi/id", dmiField)).Trim(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return ""; }
    }

    [SupportedOSPlatform("windows")]
    private static string ReadWmi(string wmiClass, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().Select(x => x[property]?.ToString()?.Trim()).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
    }
}
