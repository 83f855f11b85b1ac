using System.IO;
using System.Windows;
using System.Windows.Interop;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.WebInterop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// A window that shows a web page in WebView2; the page reaches the native side through the
    /// dispatcher, its host object "dispatcher".
    /// </summary>
    public abstract class WebWindowBase : Window
    {
        /// <summary>The local web folder, served under the dispatcher's virtual host.</summary>
        public static readonly string WebRoot = Path.Combine(System.AppContext.BaseDirectory, "Assets", "Web");

        private static Task<CoreWebView2Environment>? _environment;
        protected readonly ILogger? Logger;
        private string? _pendingSource;

        protected WebWindowBase(WindowType windowType, ILogger? logger)
        {
            WindowType = windowType;
            Logger = logger;
        }

        public WindowType WindowType { get; }

        public abstract WebView2 WebView { get; }

        /// <summary>
        /// The page: a path under the local web folder (with its query), or an absolute address,
        /// which is used as it is.
        /// </summary>
        public string Source
        {
            set
            {
                var address = Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "file"
                    ? value
                    : $"https://{Host}/{value?.TrimStart('/')}";
                if (WebView.CoreWebView2 == null)
                {
                    _pendingSource = address;
                }
                else
                {
                    WebView.CoreWebView2.Navigate(address);
                }
            }
        }

        private static string Host => (AppContext.ServiceProvider.GetRequiredService<IWebInterop>() as WebRquestDispatcher)?.GetHost() ?? "localhost";

        /// <summary>
        /// Creates the WebView2 core in the shared environment (user data under the data folder).
        /// The window gets its handle at once (its hotkeys are registered on it); the control
        /// makes the core only once the window is shown, and the page is navigated then.
        /// </summary>
        protected async Task InitWebviewAsync()
        {
            new WindowInteropHelper(this).EnsureHandle();
            _environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(AppContext.DataPath, "WebView2"));
            await WebView.EnsureCoreWebView2Async(await _environment);
        }

        protected void OnWebViewCoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                Logger?.LogError(e.InitializationException, "WebView2 初始化失败 {0}", WindowType);
                return;
            }
            var core = WebView.CoreWebView2;
            core.AddHostObjectToScript("dispatcher", AppContext.ServiceProvider.GetRequiredService<IWebInterop>());
            core.SetVirtualHostNameToFolderMapping(Host, WebRoot, CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping(Domain.Modules.IntelGameAssistant.GameMarkupPathHelper.ImageHost, Domain.Modules.IntelGameAssistant.GameMarkupPathHelper.ImageDirectory, CoreWebView2HostResourceAccessKind.Allow);
            if (_pendingSource != null)
            {
                core.Navigate(_pendingSource);
                _pendingSource = null;
            }
        }

        protected void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                Logger?.LogWarning("页面加载失败 {0}: {1}", WindowType, e.WebErrorStatus);
            }
        }

        /// <summary>Runs the script in the page and returns its result as JSON; throws before the page's core exists.</summary>
        public Task<string> CallWebMethodAsync(string js)
        {
            return Dispatcher.InvokeAsync(() => (WebView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 未初始化")).ExecuteScriptAsync(js)).Task.Unwrap();
        }

        public Task PostWebMessageAsJsonAsync(string json)
        {
            return Dispatcher.InvokeAsync(() => WebView.CoreWebView2?.PostWebMessageAsJson(json)).Task;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            WebView.Dispose();
        }
    }
}
