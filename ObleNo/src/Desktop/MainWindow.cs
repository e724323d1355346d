using System.ComponentModel;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;
using ObleNo.Application.Access;

namespace ObleNo.Desktop;

/// <summary>
/// The program's window: a BlazorWebView hosting AppShell. Closing first shows the farewell screen
/// and its fade, then closes for real and disposes the services.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly DesktopSession session;
    private bool closing;
    private bool closed;

    public MainWindow(IServiceProvider services)
    {
        session = services.GetRequiredService<DesktopSession>();
        Title = "ObleNo";
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var view = new BlazorWebView { HostPage = "wwwroot/index.html", Services = services };
        view.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(ObleNo.UI.AppShell) });
        Content = view;
        // The splash plays in a plain window; the workspace opens maximized.
        services.GetRequiredService<DesktopStartupService>().WorkspaceOpened +=
            () => Dispatcher.BeginInvoke(() => WindowState = WindowState.Maximized);
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (closed) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        session.BeginClosing();
        await Task.Delay(900);
        session.FadeClosing();
        await Task.Delay(450);
        // The dispatcher must outlive the window until the services are disposed, so the program
        // ends explicitly afterwards.
        var app = (App)System.Windows.Application.Current;
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        closed = true;
        Close();
        await app.DisposeServicesAsync();
        app.Shutdown();
    }
}
