/*
 * Updates an installation in place from command-line options. It waits for the launching process
 * to end, downloads the zip to a temporary file and checks its SHA-256 when one is given. It then
 * keeps the current file inventory as the legacy one, extracts the zip over the install folder,
 * starts the program and, when an address is given, posts an acknowledgement. Each stage prints a
 * Spanish progress line through Report. Exit code 0 means every step ran; 1 means bad arguments, a
 * failed hash, a failed start or any other exception, and once parsing succeeds the temporary
 * package is deleted in every case.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ObleNo.Updater;

/// <summary>Goes through the UpdateSteps for the arguments the desktop's update launcher passes.</summary>
public static class UpdateEngine
{
    // Same names as InstallationMaintenance (ObleNo), which reads both inventories at the next start.
    private const string ManifestName = "obleno-install-files.json";
    /// <summary>
    /// The legacy name receives a copy of the current inventory just before extraction replaces
    /// that inventory.
    /// </summary>
    private const string LegacyManifestName = "obleno-legacy-files.json";

    public static async Task<int> RunAsync(IReadOnlyList<string> args, HttpClient http)
    {
        UpdateOptions options;
        try
        {
            // A parse failure returns before any file is created, so there is nothing to delete.
            options = UpdateOptions.Parse(args);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }

        // The package is downloaded and verified outside the install folder, which is touched
        // only once the package has passed.
        var package = Path.Combine(Path.GetTempPath(), "obleno-update-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            Report(UpdateStep.Preparing, options);
            // A zero parent id skips the wait. Otherwise the wait lets the running program end
            // before its files are overwritten.
            if (options.ParentProcessId != 0)
            {
                try
                {
                    using var parent = Process.GetProcessById(options.ParentProcessId);
                    // There is no timeout or token, so the updater waits for as long as the parent
                    // runs.
                    await parent.WaitForExitAsync();
                }
                catch (ArgumentException)
                {
                    // The parent has already ended.
                }
            }

            Report(UpdateStep.Downloading, options);
            await using (var file = File.Create(package))
            await using (var body = await http.GetStreamAsync(options.PackageUrl))
            {
                // A broken download throws into the general catch, and the finally block removes
                // the partial file.
                await body.CopyToAsync(file);
            }

            // The Verifying step runs only when a hash was passed.
            if (!string.IsNullOrWhiteSpace(options.Sha256))
            {
                Report(UpdateStep.Verifying, options);
                await using var check = File.OpenRead(package);
                // The hex strings are compared without case, so either casing of the configured
                // hash matches.
                if (!Convert.ToHexString(await SHA256.HashDataAsync(check))
                        .Equals(options.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("El paquete de actualización no pasó la verificación de integridad. La instalación no se modificó.");
                    return 1;
                }
            }

            Report(UpdateStep.Installing, options);
            // The package is a zip of the application folder carrying its own inventory; the
            // inventory it replaces is kept as the legacy one.
            using (var archive = ZipFile.OpenRead(package))
            {
                var manifest = Path.Combine(options.InstallDirectory, ManifestName);
                if (File.Exists(manifest))
                    File.Copy(manifest, Path.Combine(options.InstallDirectory, LegacyManifestName), overwrite: true);
                // Existing files are overwritten, while files that are absent from the package
                // stay in the folder.
                archive.ExtractToDirectory(options.InstallDirectory, overwriteFiles: true);
            }

            var exitCode = 0;
            Report(UpdateStep.Starting, options);
            try
            {
                var start = new ProcessStartInfo(options.MainExecutablePath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = options.InstallDirectory
                };
                start.ArgumentList.Add("--defer-maintenance");
                // The new process is not waited for; its handle is disposed at once.
                Process.Start(start)?.Dispose();
            }
            catch (Win32Exception exception)
            {
                // The new version is installed, so the acknowledgement still goes out.
                Console.Error.WriteLine("La actualización quedó instalada, pero no fue posible iniciar ObleNo: " + exception.Message);
                // A failed start still goes on to the acknowledgement, but the run then returns 1.
                exitCode = 1;
            }

            if (!string.IsNullOrWhiteSpace(options.AcknowledgeUrl))
            {
                using var response = await http.PostAsJsonAsync(options.AcknowledgeUrl,
                    new { options.DeviceId, options.TargetVersion });
                // A failed acknowledgement throws into the general catch, so the run returns 1
                // even though the new version is installed.
                response.EnsureSuccessStatusCode();
            }

            Report(UpdateStep.Completed, options);
            return exitCode;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("No fue posible completar la actualización: " + exception.Message);
            return 1;
        }
        finally
        {
            // File.Delete does nothing when the file does not exist, so a failure before the
            // download still ends here without a further error.
            File.Delete(package);
        }
    }

    /// <summary>
    /// Any step not listed above, including Completed, prints the final success line.
    /// </summary>
    private static void Report(UpdateStep step, UpdateOptions options) => Console.WriteLine(step switch
    {
        UpdateStep.Preparing => $"Preparando la actualización de ObleNo {options.CurrentVersion} a {options.TargetVersion}…",
        UpdateStep.Downloading => "Descargando el paquete de actualización…",
        UpdateStep.Verifying => "Verificando la integridad del paquete…",
        UpdateStep.Installing => "Instalando la nueva versión…",
        UpdateStep.Starting => "Iniciando ObleNo…",
        _ => $"ObleNo se actualizó a la versión {options.TargetVersion}."
    });
}
