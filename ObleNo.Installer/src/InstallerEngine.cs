/*
 * Runs a silent Windows Installer install, repair or removal of an MSI embedded in this assembly,
 * and returns a result that carries a message and a verbose log path. Constructing the engine
 * reads the embedded package manifest and asks msi.dll for an installed product with the same
 * UpgradeCode. ExecuteAsync then checks the OS and running processes, and extracts and hash-checks
 * the MSI into a cache folder named by its hash. If WebView2 is missing, it runs the embedded
 * bootstrapper before launching msiexec. Exit codes become user messages, and exceptions are
 * appended to the log and returned as a failure.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;

using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObleNo.Installer;

public sealed record InstallerPackage(string Version, string ProductCode, string MsiSha256, string WebViewSha256);

public sealed record InstallerResult(bool Success, string Message, string LogPath);

public sealed class InstallerEngine
{
    public const string UpgradeCode = "{E816C073-E4AA-4412-98B1-4822E84524D3}";
    /// <summary>
    /// Per-user folder, used here only to recognise a running ObleNo.exe by its full path.
    /// </summary>
    public string InstallDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObleNo");
    /// <summary>
    /// Both properties are computed once, at construction; a missing or unparsable manifest makes
    /// the constructor throw, and InstalledProduct is not refreshed after ExecuteAsync runs.
    /// </summary>
    public InstallerPackage Package { get; } = ReadPackage();
    public string? InstalledProduct { get; } = FindInstalled();

    public static string License => ReadText("ObleNo.Installer.License.es.txt");

    public async Task<InstallerResult> ExecuteAsync(string action, bool desktopShortcut, IProgress<string> progress)
    {
        if (action is not ("install" or "repair" or "remove")) throw new ArgumentException("Acción inválida.");
        // The cache folder is named after the expected MSI hash, so payloads with different hashes
        // never share or overwrite one another's files.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Installer", "Cache", Package.MsiSha256);
        Directory.CreateDirectory(cache);
        string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Installer", "Logs");
        Directory.CreateDirectory(logDirectory);
        // A UTC timestamp plus a GUID keeps two runs in the same second from sharing a log; early
        // returns still hand back this path even though nothing was written to it.
        string log = Path.Combine(logDirectory, "setup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
        try
        {
            // Build 17763 is the minimum accepted Windows 10 build; a 32-bit OS is rejected before
            // any extraction.
            if (!Environment.Is64BitOperatingSystem || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
                return new InstallerResult(false, "Este paquete requiere Windows 10 / 11 de 64 bits compatible.", log);
            if (IsObleNoRunning()) return new InstallerResult(false, "Cierra ObleNo antes de instalar, reparar o desinstalar. Después vuelve a ejecutar este instalador.", log);

            string msi = Path.Combine(cache, "ObleNo.msi");
            progress.Report("Preparando y verificando el paquete MSI integrado…");
            // The payload is extracted and verified for every action, including remove, so a
            // failed hash check stops removal as well.
            await ExtractAsync("ObleNo.Payload.msi", msi, Package.MsiSha256);
            // WebView2 is only ensured for install and repair, since removal does not need the
            // runtime.
            if (action != "remove" && !HasWebView2())
            {
                progress.Report("Instalando WebView2 Evergreen desde Microsoft. La descarga puede tardar unos minutos…");
                string webView = Path.Combine(cache, "MicrosoftEdgeWebview2Setup.exe");
                await ExtractAsync("ObleNo.WebView2.exe", webView, Package.WebViewSha256);
                var info = new ProcessStartInfo(webView) { UseShellExecute = false, CreateNoWindow = true };
                info.ArgumentList.Add("/silent"); info.ArgumentList.Add("/install");
                using var p = Process.Start(info) ?? throw new IOException("No se inició WebView2.");
                await p.WaitForExitAsync();
                // Success is judged by rechecking the registry after the bootstrapper exits, not
                // by its exit code.
                if (!HasWebView2()) return new InstallerResult(false, "WebView2 no quedó disponible. Comprueba tu conexión o solicita a soporte su instalación. Tus archivos de ObleNo no fueron modificados.", log);
            }
            // Repair and remove target the registered product code rather than the cached MSI, so
            // they need a product found at construction.
            if (action != "install" && InstalledProduct is null) return new InstallerResult(false, "No se encontró una instalación registrada para esta acción.", log);

            string msiexec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            var startInfo = new ProcessStartInfo(msiexec) { UseShellExecute = false, CreateNoWindow = true };
            // Maps the action to msiexec's switch: remove uses /x, repair uses /fa and install
            // uses /i.
            startInfo.ArgumentList.Add(action == "remove" ? "/x" : action == "repair" ? "/fa" : "/i");
            startInfo.ArgumentList.Add(action == "install" ? msi : InstalledProduct!);
            // Every action gets quiet mode, no automatic restart and a verbose log written to the
            // same file this method returns, plus the licence and shortcut properties.
            foreach (string value in new[] { "/qn", "/norestart", "/l*v", log, "ACCEPTLICENSE=1", "INSTALLDESKTOPSHORTCUT=" + (desktopShortcut ? "1" : "0"), "LICENSEACCEPTEDAT=" + DateTimeOffset.UtcNow.ToString("O") }) startInfo.ArgumentList.Add(value);

            progress.Report(action == "remove" ? "Windows Installer está retirando ObleNo…" : action == "repair" ? "Windows Installer está reparando los componentes…" : "Windows Installer está copiando los archivos y creando los accesos…");
            using var installer = Process.Start(startInfo) ?? throw new IOException("No se inició Windows Installer.");
            await installer.WaitForExitAsync();
            int code = installer.ExitCode;
            // 3010 is treated as success, with a restart notice appended to the message.
            if (code is 0 or 3010)
            {
                string message = action == "remove"
                    ? "Se retiraron los componentes registrados. Tus preferencias, certificados y documentos personales se conservaron."
                    : "La operación terminó correctamente. Puedes comenzar a utilizar ObleNo con tu usuario de Windows.";
                if (code == 3010) message += " Windows solicita reiniciar el equipo para completar los cambios.";
                return new InstallerResult(true, message, log);
            }
            string msg = code switch
            {
                1618 => "Hay otra instalación en proceso. Espera a que termine y vuelve a intentar.",
                1638 => "Ya existe una versión de este producto. Utiliza su instalador o la opción Reparar.",
                1602 => "La operación fue cancelada. Windows Installer aplicó su procedimiento de recuperación.",
                _ => $"Windows Installer no completó la operación (código {code}). Consulta el registro y contacta a soporte@vendor.example."
            };
            return new InstallerResult(false, msg, log);
        }
        catch (Exception ex)
        {
            // Exceptions from extraction, process start or any other step are appended to the log,
            // so the returned path points at the failure details.
            await File.AppendAllTextAsync(log, "\nError del instalador: " + ex, CancellationToken.None);
            return new InstallerResult(false, "No fue posible completar la preparación o instalación. Consulta el registro para obtener más información.", log);
        }
    }

    public static bool HasWebView2()
    {
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
                if (Version.TryParse(key?.GetValue("pv") as string, out var ver) && ver > new Version(0, 0, 0, 0)) return true;
            }
        return false;
    }

    private bool IsObleNoRunning()
    {
        // Only processes whose executable path matches the install directory count, so a
        // same-named program elsewhere does not block the installer.
        foreach (var process in Process.GetProcessesByName("ObleNo"))
            using (process)
            {
                try
                {
                    // If the module path cannot be read (Win32Exception), the process is assumed
                    // to be ObleNo and blocks the operation. If the process has exited
                    // (InvalidOperationException), it is skipped.
                    var path = process.MainModule?.FileName;
                    if (path is not null && Path.GetFullPath(path).Equals(Path.Combine(InstallDirectory, "ObleNo.exe"), StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Win32Exception) { return true; }
                catch (InvalidOperationException) { }
            }
        return false;
    }

    private static InstallerPackage ReadPackage()
    {
        string json = ReadText("ObleNo.Package.json");
        // Property names match case-insensitively; a JSON null becomes an IOException instead of a
        // null package.
        return JsonSerializer.Deserialize<InstallerPackage>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new IOException("Falta información del paquete.");
    }

    private static string ReadText(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new IOException("Recurso no disponible: " + name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Copies the resource to a uniquely named temporary file and hashes it, and only then moves it
    /// over the target. A hash mismatch therefore leaves any existing target untouched, and the
    /// finally block removes the temporary file on every failure path.
    /// </summary>
    private static async Task ExtractAsync(string resource, string target, string hash)
    {
        await using Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource) ?? throw new IOException("Paquete no disponible.");
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The output stream is closed before the file is reopened for hashing, so the hash
            // covers fully flushed content.
            await using (FileStream output = File.Create(temporary)) await input.CopyToAsync(output);
            await using (FileStream check = File.OpenRead(temporary))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(check)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("El paquete no pasó la verificación de integridad.");
            File.Move(temporary, target, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static string? FindInstalled()
    {
        // Enumerates related products by index and returns the first whose queried state equals 5.
        // If no product has that state, it returns null.
        for (uint i = 0; ; i++)
        {
            // Capacity 39 fits a braced 38-character product code plus its terminating null.
            var buffer = new StringBuilder(39);
            uint code = MsiEnumRelatedProducts(UpgradeCode, 0, i, buffer);
            // Any non-zero return ends the enumeration with null, whether it reports no more items
            // or another error.
            if (code == 259) return null;
            if (code != 0) return null;
            if (MsiQueryProductState(buffer.ToString()) == 5) return buffer.ToString();
        }
    }

    [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(string upgrade, uint reserved, uint index, StringBuilder product);

    [DllImport("msi.dll", EntryPoint = "MsiQueryProductStateW", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);
}
