/*
 * Tracks at most one open window per WindowType and makes windows from WindowConfig.
 * GetDefaultConfig gives each type's creator, page and size, and TryCreateWindow runs CreateWindow
 * on the UI thread. CreateWindow applies the config and registers the window. Registering records
 * the window, attaches the hotkeys of its shortcut profile and undoes both when the window closes.
 * Windows are returned unshown, and callers show them.
 */
using System.Collections.Concurrent;
using System.Windows;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure.Singleton;
using AIPetDesktop.Shell.Controls.WebWindow;
using AIPetDesktop.Shell.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WindowManagement
{
    /// <summary>
    /// The open window of each window type; makes windows from their config and forgets them
    /// when they close.
    /// </summary>
    public class WindowManager : SingletonBase<WindowManager>
    {
        /// <summary>
        /// A concurrent dictionary, because windows can be looked up from any thread while the UI
        /// thread adds and removes them.
        /// </summary>
        private readonly ConcurrentDictionary<WindowType, Window> _windows = new();

        private WindowManager()
        {
        }

        public Window? GetActiveWindow(WindowType windowType)
        {
            // Closed windows are removed by the handler set in Register, so a window found here
            // has not closed yet.
            return _windows.TryGetValue(windowType, out var window) ? window : null;
        }

        public IEnumerable<WebWindowBase> GetAllWebWindows()
        {
            // ToList takes a snapshot, so callers can enumerate it while windows open or close.
            return _windows.Values.OfType<WebWindowBase>().ToList();
        }

        /// <summary>
        /// Makes the window of the config on the UI thread (not shown yet); null when that fails.
        /// </summary>
        public async Task<Window?> TryCreateWindow(WindowConfig config)
        {
            var dispatcher = Application.Current.Dispatcher;
            // On the UI thread the window is made at once. From another thread the call is queued
            // on the dispatcher and awaited. Application.Current must exist.
            return dispatcher.CheckAccess() ? CreateWindow(config) : await dispatcher.InvokeAsync(() => CreateWindow(config));
        }

        public Task<Window?> TryCreateDefaultWindow(WindowType windowType)
        {
            var config = GetDefaultConfig(windowType);
            // A type without a config gives a completed null task and never touches the
            // dispatcher.
            return config == null ? Task.FromResult<Window?>(null) : TryCreateWindow(config);
        }

        /// <summary>
        /// A new config of the window type, or null when no window of that type can be opened.
        /// </summary>
        public static WindowConfig? GetDefaultConfig(WindowType windowType)
        {
            Func<WindowType, Window> plain = type => new PlainWebWindow(type);
            Func<WindowType, Window> transparent = type => new TransparentWebWindow(type);
            var config = windowType switch
            {
                WindowType.IndexWindow => new WindowConfig { Create = plain, Url = "index.html", Width = 1200, Height = 800 },
                WindowType.Chat => new WindowConfig { Create = plain, Url = "chat.html", Width = 420, Height = 680 },
                WindowType.Pumpkin => new WindowConfig { Create = plain, Url = "pumpkin.html", Width = 420, Height = 680 },
                WindowType.PumpkinSetting => new WindowConfig { Create = plain, Url = "pumpkin-setting.html", Width = 720, Height = 560 },
                WindowType.AppStore => new WindowConfig { Create = plain, Url = "app-store.html", Width = 960, Height = 680, Topmost = true },
                WindowType.ActivityCenter => new WindowConfig { Create = _ => new ActivityCenterWindow(), Url = "activity-center.html", Width = 1100, Height = 720 },
                WindowType.Multimedia => new WindowConfig { Create = plain, Url = "multimedia.html", Width = 480, Height = 320, Topmost = true },
                WindowType.MultimediaNew => new WindowConfig { Create = plain, Url = "multimedia-new.html", Width = 800, Height = 600 },
                WindowType.MultimediaOutput => new WindowConfig { Create = type => new MultiMediaWindow(type), Url = "multimedia-output.html", Width = 800, Height = 600 },
                WindowType.ZenreViaActivity => new WindowConfig { Create = plain, Url = "", Width = 1100, Height = 720 },
                WindowType.Performance => new WindowConfig { Create = plain, Url = "performance.html", Width = 360, Height = 240, Topmost = true, ShowInTaskbar = false },
                WindowType.Notification => new WindowConfig { Create = plain, Url = "notification.html", Width = 360, Height = 160, Topmost = true, ShowInTaskbar = false },
                WindowType.QQLogin => new WindowConfig { Create = plain, Url = ProductConfig.QQLoginUrl, Width = 480, Height = 640 },
                WindowType.BubbleButton => new WindowConfig { Create = transparent, Url = "bubble-button.html", Width = 64, Height = 64 },
                WindowType.Live2D_HOST_WINDOW => new WindowConfig { Create = transparent, Url = "live2d.html", Width = 400, Height = 500 },
                _ => null
            };
            if (config != null)
            {
                // The type is stored after the switch so CreateWindow can pass it to the creator.
                config.WindowType = windowType;
            }
            return config;
        }

        private Window? CreateWindow(WindowConfig config)
        {
            try
            {
                var window = config.Create(config.WindowType);
                window.Width = config.Width;
                window.Height = config.Height;
                // |= can only turn Topmost on: a window that its constructor already made topmost
                // stays topmost even when the config says false.
                window.Topmost |= config.Topmost;
                // &= can only turn the taskbar button off: ShowInTaskbar false in the config hides
                // it, and true keeps whatever the constructor set.
                window.ShowInTaskbar &= config.ShowInTaskbar;
                if (window is WebWindowBase webWindow)
                {
                    // Url "chat.html" with UrlParams "id=3" gives "chat.html?id=3". Null or empty
                    // UrlParams leaves the Url unchanged.
                    webWindow.Source = string.IsNullOrEmpty(config.UrlParams) ? config.Url : $"{config.Url}?{config.UrlParams}";
                }
                // Only a window whose creation and setup did not throw is registered.
                Register(config.WindowType, window);
                return window;
            }
            catch (Exception ex)
            {
                // The logger is fetched with ?. because the service provider may not be set yet.
                AppContext.ServiceProvider?.GetService<ILogger<WindowManager>>()?.LogError(ex, "创建窗口失败 {0}", config.WindowType);
                return null;
            }
        }

        /// <summary>
        /// Keeps the window as the open one of its type until it closes, with the hotkeys of its
        /// type's shortcut profile (a web window has its handle from its constructor on).
        /// </summary>
        private void Register(WindowType windowType, Window window)
        {
            // The indexer replaces any earlier window of the same type. When that earlier window
            // closes later, its TryRemove matches the key and value pair and so leaves the newer
            // window in place.
            _windows[windowType] = window;
            var hasShortcuts = ShortcutService.Instance.GetWindowProfile((int)windowType) != null;
            if (hasShortcuts)
            {
                // The type number is passed for both integer arguments.
                ShortcutService.Instance.RegisterWindowShortcuts((int)windowType, (int)windowType, window);
            }
            window.Closed += (_, _) =>
            {
                // hasShortcuts was captured at registration time, so hotkeys are unregistered only
                // for windows that had them registered.
                if (hasShortcuts)
                {
                    ShortcutService.Instance.UnregisterWindowShortcuts((int)windowType, window);
                }
                _windows.TryRemove(new KeyValuePair<WindowType, Window>(windowType, window));
            };
        }
    }
}
