using System.Text.Json;
using AIPetDesktop.Domain.Modules.WebInterop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// Web windows that accept dropped files and hand their paths to the page.
    /// WebView2 takes drops itself and a page only sees File objects without their paths, so the
    /// page of a registered window gets a drop listener that posts the dropped files with
    /// chrome.webview.postMessageWithAdditionalObjects; the host reads each CoreWebView2File's
    /// path from the web message and sends the paths back as a "native-notify" message:
    /// {"action":"dropFiles","params":{"paths":[...]}}.
    /// </summary>
    public class WebWindowDropManager
    {
        public static WebWindowDropManager Instance { get; } = new WebWindowDropManager();

        /// <summary>The web message the drop listener posts with the files.</summary>
        private const string DropMessage = "native-drop-files";

        /// <summary>Adds the drop listener to the page once; it lets file drags in and posts dropped files.</summary>
        private const string RegisterScript = @"(() => {
    if (window.__nativeDropTarget) return;
    const hasFiles = e => e.dataTransfer && Array.from(e.dataTransfer.types).includes('Files');
    const over = e => { if (hasFiles(e)) { e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; } };
    const drop = e => {
        if (!hasFiles(e)) return;
        e.preventDefault();
        if (e.dataTransfer.files.length > 0) window.chrome.webview.postMessageWithAdditionalObjects('" + DropMessage + @"', e.dataTransfer.files);
    };
    window.addEventListener('dragover', over, true);
    window.addEventListener('drop', drop, true);
    window.__nativeDropTarget = { over, drop };
})();";

        /// <summary>Removes the drop listener from the page.</summary>
        private const string UnregisterScript = @"(() => {
    const t = window.__nativeDropTarget;
    if (!t) return;
    window.removeEventListener('dragover', t.over, true);
    window.removeEventListener('drop', t.drop, true);
    delete window.__nativeDropTarget;
})();";

        /// <summary>The registered windows with their web message handlers; used on the UI thread only.</summary>
        private readonly Dictionary<WebWindowBase, EventHandler<CoreWebView2WebMessageReceivedEventArgs>> _windows = new();

        /// <summary>
        /// Lets the window's page take dropped files; registering again only adds the listener
        /// anew (a reloaded page has lost it).
        /// </summary>
        public void RegisterDropWindow(WebWindowBase window)
        {
            window.Dispatcher.Invoke(() =>
            {
                var core = window.WebView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 未初始化");
                if (!_windows.ContainsKey(window))
                {
                    EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = (_, e) => OnWebMessageReceived(window, e);
                    _windows[window] = handler;
                    core.WebMessageReceived += handler;
                    window.Closed += (_, _) => _windows.Remove(window);
                }
                _ = core.ExecuteScriptAsync(RegisterScript);
            });
        }

        /// <summary>
        /// Stops sending dropped files of the window to its page and removes the page's listener.
        /// </summary>
        public void UnregisterDropWindow(WebWindowBase window)
        {
            window.Dispatcher.Invoke(() =>
            {
                if (_windows.Remove(window, out var handler) && window.WebView.CoreWebView2 is CoreWebView2 core)
                {
                    core.WebMessageReceived -= handler;
                    _ = core.ExecuteScriptAsync(UnregisterScript);
                }
            });
        }

        private static void OnWebMessageReceived(WebWindowBase window, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Read as JSON: TryGetWebMessageAsString throws on messages that are not strings.
            if (e.WebMessageAsJson != JsonSerializer.Serialize(DropMessage))
            {
                return;
            }
            var paths = e.AdditionalObjects.OfType<CoreWebView2File>().Select(f => f.Path).ToList();
            if (paths.Count == 0)
            {
                return;
            }
            var message = JsonSerializer.Serialize(new { action = "dropFiles", @params = new { paths } });
            AppContext.ServiceProvider.GetRequiredService<IWebInterop>().Notify((int)window.WindowType, "native-notify", message);
        }
    }
}
