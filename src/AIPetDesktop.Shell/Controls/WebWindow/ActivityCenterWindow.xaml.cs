/*
 * A WPF window that hosts a WebView2 control and adds a product-specific logo and title-bar
 * buttons. The constructor builds the XAML, hooks the WebView2 initialization and navigation
 * events, starts core initialization, then picks the logo image and height from
 * ProductConfig.BusinessLine. The button handlers minimize, maximize, restore or close the window.
 */
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.Controls.WebWindow;

public partial class ActivityCenterWindow : WebWindowBase
{
    /// <summary>
    /// Gives the base class the control declared in the XAML.
    /// </summary>
    public override Microsoft.Web.WebView2.Wpf.WebView2 WebView => webView;

    public ActivityCenterWindow() : base(WindowType.ActivityCenter,
        AppContext.ServiceProvider.GetService<ILogger<ActivityCenterWindow>>())
    {
        InitializeComponent();
        
        // The handlers are attached before InitWebviewAsync starts, so an initialization-completed
        // event cannot fire unobserved.
        WebView.CoreWebView2InitializationCompleted += OnWebViewCoreWebView2InitializationCompleted;
        WebView.NavigationCompleted += OnNavigationCompleted;
        // Starts making the WebView2 core, which is ready once the window is shown.
        InitWebviewAsync().Await();

        // The comparison is case-sensitive: "doudou" loads doudou_ai_partner.png at height 35,
        // while any other value, null included, loads hakko_ai.png at 20.
        var logoKey = ProductConfig.BusinessLine == "doudou" ? "doudou_ai_partner" : "hakko_ai";

        var logoHeight = ProductConfig.BusinessLine == "doudou" ? 35 : 20;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri($"pack://application:,,,/Assets/Images/Static/{logoKey}.png");
        bitmap.EndInit();
        LogoImage.Source = bitmap;
        LogoImage.Height = logoHeight;
    }
    private void OnMinimizeBtnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    private void OnToggleWindowState(object sender, RoutedEventArgs e)
    {
        // Only a maximized window is restored; a normal or minimized one is maximized.
        if (WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(this);
        }
        else
        {
            SystemCommands.MaximizeWindow(this);
        }
    }

    private void OnCloseBtnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.CloseWindow(this);
    }
}
