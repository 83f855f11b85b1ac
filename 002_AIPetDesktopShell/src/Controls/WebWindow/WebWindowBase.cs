using System.Windows;
using AIPetDesktop.Domain.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// A window that shows a web page in WebView2 and lets the page call the native side.
    /// </summary>
    public abstract class WebWindowBase : Window
    {
        protected WebWindowBase(WindowType windowType, ILogger? logger)
        {
            WindowType = windowType;
        }

        public WindowType WindowType { get; }

        public abstract WebView2 WebView { get; }

        /// <summary>The page: a path under the local web folder, or an absolute address.</summary>
        public string Source
        {
            set => throw new NotImplementedException();
        }

        protected Task InitWebviewAsync() => throw new NotImplementedException();

        protected void OnWebViewCoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e) => throw new NotImplementedException();

        protected void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e) => throw new NotImplementedException();

        public Task<string> CallWebMethodAsync(string js) => throw new NotImplementedException();

        public Task PostWebMessageAsJsonAsync(string json) => throw new NotImplementedException();
    }
}
