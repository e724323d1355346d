/*
 * Runs a five-page installer wizard on top of one shared InstallerEngine. The pages are welcome,
 * license, options, progress and finish. The action string, set from the combo box, decides which
 * pages are visited and what the buttons and descriptions say. ShowPage is where panels and the
 * Next button's state are set from the page index. Next moves between pages and, from the options
 * page, awaits the engine while the running flag blocks closing and a second run. The result's
 * success flag and log path then shape the finish page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObleNo.Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Page index from 0 to 4, matching the panels ShowPage toggles: welcome, license, options,
    /// progress, finish.
    /// </summary>
    private int page;
    /// <summary>
    /// True only while ExecuteAsync is awaited; it stops a second run from starting and cancels
    /// window closing.
    /// </summary>
    private bool running;
    private bool success;
    private string? logPath;
    private readonly InstallerEngine engine = new();
    /// <summary>
    /// Compared against "install", "repair" and "remove" throughout; it is replaced from the
    /// selected item's Tag whenever the selection changes.
    /// </summary>
    private string action = "install";

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "ObleNo " + new Version(engine.Package.Version).ToString(2);
        InstallPathText.Text = engine.InstallDirectory;
        LicenseText.Text = InstallerEngine.License;
        InstalledText.Text = engine.InstalledProduct is null ? "No se detectó una instalación de este instalador para tu usuario." : "Ya existe una instalación registrada. Puedes actualizarla, repararla o desinstalarla.";
        ((ComboBoxItem)ActionBox.Items[1]).IsEnabled = engine.InstalledProduct is not null;
        ((ComboBoxItem)ActionBox.Items[2]).IsEnabled = engine.InstalledProduct is not null;
        // Setting the index raises ActionChanged, so action follows item 0's tag before any page
        // is shown; items 1 and 2 can only be chosen when an installed product was detected.
        ActionBox.SelectedIndex = 0;
        RequirementText.Text = InstallerEngine.HasWebView2() ? "WebView2 Evergreen detectado." : "WebView2 se descargará e instalará desde Microsoft. Esta preparación requiere conexión a Internet.";
    }

    private void ActionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null Tag falls back to "install".
        if (ActionBox.SelectedItem is ComboBoxItem item) action = item.Tag?.ToString() ?? "install";
    }

    private void ShowPage(int value)
    {
        page = value;
        WelcomePanel.Visibility = value == 0 ? Visibility.Visible : Visibility.Collapsed;
        LicensePanel.Visibility = value == 1 ? Visibility.Visible : Visibility.Collapsed;
        OptionsPanel.Visibility = value == 2 ? Visibility.Visible : Visibility.Collapsed;
        ProgressPanel.Visibility = value == 3 ? Visibility.Visible : Visibility.Collapsed;
        FinishPanel.Visibility = value == 4 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = value is 1 or 2 ? Visibility.Visible : Visibility.Collapsed;
        // On page 2 the label follows the action, for example "Reparar" for repair; page 4 shows
        // "Finalizar" and every other page "Continuar".
        NextButton.Content = value == 4 ? "Finalizar" : value == 2 ? (action == "remove" ? "Desinstalar" : action == "repair" ? "Reparar" : "Instalar ObleNo") : "Continuar";
        // Next stays disabled on the progress page, and on the license page until the acceptance
        // box is checked.
        NextButton.IsEnabled = value != 3 && (value != 1 || AcceptLicense.IsChecked == true);
        DesktopShortcut.Visibility = action == "install" ? Visibility.Visible : Visibility.Collapsed;
        OptionsDescription.Text = action == "remove" ? "Se retirarán los componentes registrados por este MSI. Tus datos y configuraciones personales se conservarán." : action == "repair" ? "Windows Installer restaurará los componentes del paquete de esta versión. Para recuperar una versión más reciente, utiliza su instalador." : "Se instalará ObleNo para tu usuario de Windows, con su runtime .NET incluido y el actualizador en Maintenance.";
    }

    private async void Next(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // Removal skips the license page, so welcome leads straight to options; Back mirrors this.
        if (page == 0) { ShowPage(action == "remove" ? 2 : 1); return; }
        if (page == 1) { ShowPage(2); return; }
        if (page == 4)
        {
            // The app is only launched after a successful install or repair with the box checked.
            // If starting it fails, the window stays open with an error and the box is unchecked,
            // so the next click only closes.
            if (success && action != "remove" && LaunchApp.IsChecked == true)
            {
                try { Process.Start(new ProcessStartInfo(Path.Combine(engine.InstallDirectory, "ObleNo.exe")) { UseShellExecute = true, WorkingDirectory = engine.InstallDirectory }); }
                catch { ErrorText.Text = "La instalación terminó, pero no fue posible abrir ObleNo. Usa el acceso del menú Inicio."; LaunchApp.IsChecked = false; return; }
            }
            Close();
            return;
        }
        // Only the options page starts a run. Install and repair still require accepted terms
        // here, while remove never visited the license page.
        if (page != 2 || running || (action != "remove" && AcceptLicense.IsChecked != true)) return;
        running = true; ShowPage(3);
        // Progress created on the UI thread posts its callbacks back to that thread, so engine
        // reports can set the text blocks directly.
        var progress = new Progress<string>(text => { ProgressTitle.Text = action == "remove" ? "Retirando ObleNo…" : "Preparando ObleNo…"; ProgressDetail.Text = text; });
        try
        {
            var result = await engine.ExecuteAsync(action, DesktopShortcut.IsChecked == true, progress);
            // The log path is kept for the finish page's log button and for OpenLog.
            success = result.Success; logPath = result.LogPath;
            FinishTitle.Text = success ? action == "remove" ? "ObleNo se desinstaló." : "ObleNo está listo." : "No se completó el proceso.";
            FinishDescription.Text = result.Message;
        }
        catch { FinishTitle.Text = "No se completó el proceso."; FinishDescription.Text = "Puedes volver a ejecutar el instalador. Si el problema continúa, escribe a soporte@obleno.example."; }
        finally { running = false; ShowPage(4); LaunchApp.Visibility = success && action != "remove" ? Visibility.Visible : Visibility.Collapsed; LogButton.Visibility = logPath is not null && File.Exists(logPath) ? Visibility.Visible : Visibility.Collapsed; }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Any close request is refused while the engine runs, and the reason is shown instead.
        if (running) { e.Cancel = true; ErrorText.Text = "Espera a que Windows Installer termine. El cierre está deshabilitado durante el proceso."; }
        base.OnClosing(e);
    }

    /// <summary>
    /// From options while removing, Back returns to welcome because the license page was skipped;
    /// Math.Max keeps the index at 0 or above.
    /// </summary>
    private void Back(object sender, RoutedEventArgs e) { ErrorText.Text = ""; ShowPage(page == 2 && action == "remove" ? 0 : Math.Max(0, page - 1)); }
    private void AcceptanceChanged(object sender, RoutedEventArgs e) { if (page == 1) NextButton.IsEnabled = AcceptLicense.IsChecked == true; }

    private void SaveLicense(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = "ObleNo-Contrato-Licencia.txt", Filter = "Texto|*.txt" };
        // ShowDialog returns a nullable bool, and only an explicit true writes the file.
        try { if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, InstallerEngine.License, Encoding.UTF8); }
        catch (IOException) { ErrorText.Text = "No fue posible guardar el contrato en esa ubicación."; }
        catch (UnauthorizedAccessException) { ErrorText.Text = "Selecciona una carpeta donde tengas permiso de escritura."; }
    }

    private void OpenPrivacy(object sender, RoutedEventArgs e) => Open("https://www.obleno.example/#soporte");
    private void OpenLog(object sender, RoutedEventArgs e) { if (logPath is not null) Open(logPath); }
    /// <summary>
    /// UseShellExecute lets the shell open both the web address and the log file with their
    /// associated programs.
    /// </summary>
    private void Open(string target) { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { ErrorText.Text = "No fue posible abrir el recurso solicitado."; } }

    /// <summary>
    /// Checks the license flow without installing, throwing InvalidOperationException at the first
    /// failed check. The terms must be unchecked and at least 5000 characters long, and Next must
    /// start disabled on the license page and become enabled once acceptance is checked. It can
    /// render the license page before acceptance and ends on the options page.
    /// </summary>
    internal void VerifyPreview(string? licensePreview = null)
    {
        if (AcceptLicense.IsChecked == true || LicenseText.Text.Length < 5000) throw new InvalidOperationException("Contrato no disponible.");
        ShowPage(1);
        if (NextButton.IsEnabled) throw new InvalidOperationException("La aceptación debe ser explícita.");
        if (licensePreview is not null) PreviewRenderer.Save(this, licensePreview);
        AcceptLicense.IsChecked = true;
        if (!NextButton.IsEnabled) throw new InvalidOperationException("La aceptación no habilita el avance.");
        ShowPage(2);
    }
}
