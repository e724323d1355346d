/*
 * Launches the separate updater process with the install folder, this process id, the device id
 * and versions from the session, and the package settings, then asks the WPF dispatcher to close
 * the main window. A missing updater, a missing PackageUrl or a failed process start returns a
 * failed UpdateLaunchResult with a Spanish message instead of throwing. All of the work runs
 * synchronously; the Task only wraps the result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Configuration;
using ObleNo.Application.Access;
using ObleNo.Installation;

namespace ObleNo.Desktop;

/// <summary>
/// Starts Maintenance/ObleNo.Maintenance.exe with the arguments UpdateOptions.Parse reads, then
/// closes the program so the updater can replace it. The package address and its SHA-256 come
/// from the Update section of appsettings.json.
/// </summary>
public sealed class DesktopApplicationUpdateLauncher(IConfiguration configuration, DesktopSession session) : IApplicationUpdateLauncher
{
    public Task<UpdateLaunchResult> LaunchAsync(CancellationToken ct)
    {
        var root = AppContext.BaseDirectory;
        // UpdaterPath is resolved against the folder the program runs from.
        var updater = Path.Combine(root, InstallationMaintenance.UpdaterPath);
        if (!File.Exists(updater))
            return Task.FromResult(new UpdateLaunchResult(false, "No se encontró el actualizador de ObleNo en esta instalación."));
        var update = configuration.GetSection("Update");
        var packageUrl = update["PackageUrl"];
        if (string.IsNullOrWhiteSpace(packageUrl))
            return Task.FromResult(new UpdateLaunchResult(false, "No hay una dirección configurada para descargar la actualización."));

        var start = new ProcessStartInfo(updater) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(updater) };
        Add("--install-dir", root);
        // The updater waits for this id to exit before it extracts over the folder.
        Add("--parent-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        Add("--main-exe", "ObleNo.exe");
        Add("--device-id", session.DeviceId);
        // Invariant culture writes a version such as 2.5 with a point, never as 2,5, whatever the
        // Windows locale.
        Add("--current-version", session.InstalledVersion.ToString(CultureInfo.InvariantCulture));
        Add("--target-version", session.AvailableVersion.ToString(CultureInfo.InvariantCulture));
        Add("--package-url", packageUrl);
        // Sha256 and AcknowledgeUrl are optional; when either is blank, its option is left out and
        // the updater skips that step.
        if (!string.IsNullOrWhiteSpace(update["Sha256"])) Add("--sha256", update["Sha256"]!);
        if (!string.IsNullOrWhiteSpace(update["AcknowledgeUrl"])) Add("--acknowledge-url", update["AcknowledgeUrl"]!);
        try
        {
            using var process = Process.Start(start);
            // A null process counts as a failure. Disposing the handle right away does not stop
            // the updater.
            if (process is null)
                return Task.FromResult(new UpdateLaunchResult(false, "No fue posible iniciar el actualizador de ObleNo."));
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return Task.FromResult(new UpdateLaunchResult(false, "No fue posible iniciar el actualizador de ObleNo: " + exception.Message));
        }

        // Closing the window runs its farewell and disposes the services before the program ends.
        var app = System.Windows.Application.Current;
        // BeginInvoke queues the close on the UI thread and returns at once, so the success result
        // is returned before the window closes.
        app.Dispatcher.BeginInvoke(() =>
        {
            // Without a main window, the application is shut down directly.
            if (app.MainWindow is { } window) window.Close();
            else app.Shutdown();
        });
        return Task.FromResult(new UpdateLaunchResult(true, "Iniciando la actualización de ObleNo…"));

        // Each option is added as two separate arguments, so values containing spaces need no
        // manual quoting.
        void Add(string key, string value)
        {
            start.ArgumentList.Add(key);
            start.ArgumentList.Add(value);
        }
    }
}
