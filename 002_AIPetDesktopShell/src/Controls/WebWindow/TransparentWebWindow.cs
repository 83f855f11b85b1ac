using System.Windows;
using System.Windows.Shell;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;
using AIPetDesktop.Domain.Shared;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// The pet's transparent, borderless, topmost web window. The glass frame spread over the
    /// whole window lets the page's transparent pixels show the desktop.
    /// </summary>
    public class TransparentWebWindow : WebWindowBase
    {
        private readonly WebView2 _webView = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.Transparent };

        public TransparentWebWindow(WindowType windowType) : base(windowType, AppContext.ServiceProvider.GetService<ILogger<TransparentWebWindow>>())
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            WindowChrome.SetWindowChrome(this, new WindowChrome { GlassFrameThickness = new Thickness(-1), CaptionHeight = 0, ResizeBorderThickness = new Thickness(0) });
            Content = _webView;
            WebView.CoreWebView2InitializationCompleted += OnWebViewCoreWebView2InitializationCompleted;
            WebView.NavigationCompleted += OnNavigationCompleted;
            InitWebviewAsync().Await();
        }

        public override WebView2 WebView => _webView;

        /// <summary>Moves the window back inside its screen's working area.</summary>
        public void TriggerBoundaryCheck(string reason, bool force) => throw new NotImplementedException();
    }
}
