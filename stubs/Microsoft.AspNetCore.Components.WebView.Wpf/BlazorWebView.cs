// Stands in for Microsoft.AspNetCore.Components.WebView.Wpf (not served by the NuGet registry here):
// the BlazorWebView control, its RootComponent entries and AddWpfBlazorWebView, with only the members
// the ObleNo window uses. It holds the settings but does not render anything: there is no WebView2.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>WPF control that would host Razor components; here it only keeps its settings.</summary>
public class BlazorWebView : Control
{
    public static readonly DependencyProperty HostPageProperty =
        DependencyProperty.Register(nameof(HostPage), typeof(string), typeof(BlazorWebView));

    public static readonly DependencyProperty ServicesProperty =
        DependencyProperty.Register(nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

    /// <summary>Path of the host page among the app's static files, e.g. wwwroot/index.html.</summary>
    public string HostPage
    {
        get => (string)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    /// <summary>Services the components are resolved from.</summary>
    public IServiceProvider Services
    {
        get => (IServiceProvider)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    /// <summary>Components placed in the host page.</summary>
    public ObservableCollection<RootComponent> RootComponents { get; } = [];
}

/// <summary>A component type and the CSS selector of the element it is placed in.</summary>
public class RootComponent
{
    public string Selector { get; set; }

    public Type ComponentType { get; set; }
}

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the Blazor WebView services the control's components use.</summary>
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
