/*
 * Entry point that builds the WPF application and main window, then either runs the wizard or,
 * with --verify-ui, checks the UI without installing and returns 0. In verify mode it can write
 * previews of the welcome, license and options pages. Any exception is written to
 * startup-error.log under local application data and returns 1.
 */
using System;
using System.IO;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace ObleNo.Installer;

internal static class Program
{
    /// <summary>
    /// WPF windows need a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var window = new MainWindow();
            if (Array.IndexOf(args, "--verify-ui") >= 0)
            {
                // The output path is the argument after the flag; if the flag comes last, no
                // previews are written but the checks still run.
                var preview = Array.IndexOf(args, "--preview-output");
                if (preview >= 0 && preview + 1 < args.Length) PreviewRenderer.Save(window, args[preview + 1]);
                // With "--preview-output out/ui.png" the files are out/ui.png, out/ui.license.png
                // and out/ui.options.png.
                window.VerifyPreview(preview >= 0 && preview + 1 < args.Length ? Path.ChangeExtension(args[preview + 1], ".license.png") : null);
                if (preview >= 0 && preview + 1 < args.Length) PreviewRenderer.Save(window, Path.ChangeExtension(args[preview + 1], ".options.png"));
                Console.WriteLine("Installer XAML, licencia, recursos y paquete verificados sin instalar.");
                return 0;
            }
            return app.Run(window);
        }
        catch (Exception exception)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleNo", "Installer", "Logs");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "startup-error.log"), exception.ToString());
            // The dialog is skipped in verify mode, so an unattended run only gets the log and
            // exit code 1.
            if (Array.IndexOf(args, "--verify-ui") < 0) MessageBox.Show("No fue posible iniciar el instalador. Revisa el registro en " + folder, "ObleNo", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
