using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;
using AIPetDesktop.Domain.Shared;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// A web window that is nothing but its page; the windows made from a WindowConfig.
    /// </summary>
    public class PlainWebWindow : WebWindowBase
    {
        private readonly WebView2 _webView = new WebView2();

        public PlainWebWindow(WindowType windowType) : base(windowType, AppContext.ServiceProvider.GetService<ILogger<PlainWebWindow>>())
        {
            Content = _webView;
            WebView.CoreWebView2InitializationCompleted += OnWebViewCoreWebView2InitializationCompleted;
            WebView.NavigationCompleted += OnNavigationCompleted;
            InitWebviewAsync().Await();
        }

        public override WebView2 WebView => _webView;
    }
}
