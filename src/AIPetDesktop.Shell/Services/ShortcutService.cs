/*
 * Registers system-wide hot keys through the Win32 RegisterHotKey call and routes the resulting
 * messages, as seen on the WPF thread's message pump, to callbacks. HotKeyManager keeps static
 * maps from hot-key id to callback and to pump handler. ShortcutService builds per-window-type
 * profiles of ShortcutConfig from the saved settings JSON. RegisterWindowShortcuts turns each
 * enabled config into a hot key whose callback runs the config's handler on a thread-pool task
 * behind a per-config debounce. Handlers push an action message to a window's page through
 * IWebInterop, toggle a window's minimized state, or start a markup preview.
 * UnregisterWindowShortcuts only finds ids that RegisterWindowShortcuts recorded for the same
 * window id, so registration must come first.
 */
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Infrastructure.DataReport;
using AIPetDesktop.Shell.Controls;
using AIPetDesktop.Shell.WindowManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;


namespace AIPetDesktop.Shell.Services
{
    /// <summary>
    /// Its state is static and shared by every window. Ids come from one counter, and a callback is
    /// found by id alone, whichever window registered it.
    /// </summary>
    public static class HotKeyManager
    {
        // 快捷键常量
        private const uint MOD_ALT = 0x1;
        /// <summary>
        /// The flags are OR-ed together, so "CTRL+SHIFT+X" gives modifiers 0x2 | 0x4 = 0x6.
        /// </summary>
        private const uint MOD_CONTROL = 0x2;
        private const uint MOD_SHIFT = 0x4;
        private const uint MOD_WIN = 0x8;

        // 快捷键ID到回调函数的映射
        private static Dictionary<int, Action> _hotKeyActions = new Dictionary<int, Action>();
        // The message-pump handler of each id, detached when the id is unregistered.
        private static Dictionary<int, ThreadMessageEventHandler> _messageHandlers = new Dictionary<int, ThreadMessageEventHandler>();
        /// <summary>
        /// It is pre-incremented before use, so the first id is 1 and a successful registration
        /// never returns 0 or -1. Callers rely on this when they test id &gt; 0.
        /// </summary>
        private static int _currentId = 0;

        #region Native Methods
        /// <summary>
        /// These private overloads share their names with the public methods. C# picks the overload
        /// by parameter types, so the IntPtr calls inside the public methods reach user32.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        #endregion

        /// <summary>
        /// 注册全局快捷键
        /// </summary>
        public static int RegisterHotKey(Window window, string keyGesture, Action callback)
        {
            var helper = new WindowInteropHelper(window);
            (uint modifiers, uint key) gesture;
            try
            {
                gesture = ParseKeyGesture(keyGesture);
            }
            catch (ArgumentException)
            {
                // An unknown key name, or an empty part as in "ALT++X", rejects this gesture alone.
                return -1;
            }
            // The id is taken before Win32 accepts the gesture, so a failed registration still
            // uses up an id and leaves a gap.
            int id = ++_currentId;

            // Win32 returns false when the combination cannot be registered, for example when
            // another program already holds it. Then nothing is stored and -1 is returned.
            if (RegisterHotKey(helper.Handle, id, gesture.modifiers, gesture.key))
            {
                _hotKeyActions[id] = callback;
                // This handler is detached from the thread's message pump when its id is
                // unregistered.
                ThreadMessageEventHandler handler = (ref MSG msg, ref bool handled) =>
                {
                    // 0x0312 is WM_HOTKEY, and its wParam carries the id given to RegisterHotKey.
                    // That lets each handler ignore every other hot key.
                    if (msg.message == 0x0312 && (int)msg.wParam == id)
                    {
                        // The handler goes with its id, so the id is still in the map here. The ?.
                        // guards against a null callback.
                        _hotKeyActions[id]?.Invoke();
                        // Setting handled marks the message as consumed for the rest of the
                        // preprocess chain.
                        handled = true;
                    }
                };
                // ComponentDispatcher events belong to the calling thread. The handler therefore
                // only sees messages pumped on the thread that registered the hot key, and removal
                // must happen on that same thread.
                ComponentDispatcher.ThreadPreprocessMessage += handler;
                _messageHandlers[id] = handler;
                return id;
            }
            return -1;
        }

        /// <summary>
        /// 注销窗口级快捷键
        /// </summary>
        public static void UnregisterHotKey(Window window, int id)
        {
            var helper = new WindowInteropHelper(window);
            // The Win32 result is ignored. Both maps are cleaned up even if the system call fails,
            // and an unknown id simply removes nothing.
            UnregisterHotKey(helper.Handle, id);
            _hotKeyActions.Remove(id);
            if (_messageHandlers.Remove(id, out var handler))
            {
                ComponentDispatcher.ThreadPreprocessMessage -= handler;
            }
        }

        /// <summary>
        /// 注销所有快捷键（按窗口）
        /// </summary>
        public static void UnregisterAll(Window window)
        {
            var helper = new WindowInteropHelper(window);
            // Every id in the map is released against this one window's handle, whichever window
            // registered it. Both maps are then emptied for all windows.
            foreach (var id in _hotKeyActions.Keys)
            {
                UnregisterHotKey(helper.Handle, id);
            }
            _hotKeyActions.Clear();
            foreach (var handler in _messageHandlers.Values)
            {
                ComponentDispatcher.ThreadPreprocessMessage -= handler;
            }
            _messageHandlers.Clear();
        }

        /// <summary>
        /// 解析快捷键字符串（支持符号键）
        /// </summary>
        private static (uint modifiers, uint key) ParseKeyGesture(string gesture)
        {
            // The key stays 0 when the gesture has only modifiers, for example "ALT". A later key
            // part overwrites an earlier one, so "A+B" registers B.
            uint modifiers = 0;
            uint key = 0;

            // Parts are read in any order, so "X+ALT" parses the same as "ALT+X". Because '+' is
            // the separator, the plus key itself cannot be named.
            var parts = gesture.Split('+');
            foreach (var part in parts)
            {
                // Trimming and upper-casing lets "ctrl", " Ctrl " and "CONTROL" all match the same
                // case.
                switch (part.Trim().ToUpper())
                {
                    case "CTRL":
                    case "CONTROL":
                    case "CMDORCTRL":
                        modifiers |= MOD_CONTROL;
                        break;
                    case "ALT":
                        modifiers |= MOD_ALT;
                        break;
                    case "SHIFT":
                        modifiers |= MOD_SHIFT;
                        break;
                    // "CMD" maps to the Windows key; "CMDORCTRL" is Control on Windows (above).
                    case "WIN":
                    case "CMD":
                        modifiers |= MOD_WIN;
                        break;
                    default:
                        // 处理普通字母和数字
                        if (int.TryParse(part, out int digit) && digit >= 0 && digit <= 9)
                        {
                            var digitKey = $"D{digit}";
                            key = (uint)KeyInterop.VirtualKeyFromKey((Key)Enum.Parse(typeof(Key), digitKey, true));
                        }
                        else
                        {
                            // 处理符号键
                            var mappedKey = MapSymbolToKey(part.Trim());
                            // Names without a symbol mapping are parsed case-insensitively as
                            // System.Windows.Input.Key names, for example "F5" or "x". Enum.Parse
                            // throws ArgumentException for an unknown name, and RegisterHotKey then
                            // rejects the gesture.
                            key = (uint)KeyInterop.VirtualKeyFromKey((Key)Enum.Parse(typeof(Key), mappedKey, true));
                        }
                        break;
                }
            }

            return (modifiers, key);
        }

        /// <summary>
        /// 符号键到系统键名称的映射
        /// </summary>
        private static string MapSymbolToKey(string symbol)
        {
            // Matching is exact and case-sensitive on the trimmed part. Each symbol is named after
            // the Key member for the key that carries it on a US layout, so "=" becomes OemPlus.
            return symbol switch
            {
                "=" => "OemPlus",
                "-" => "OemMinus",
                "," => "OemComma",
                "." => "OemPeriod",
                "/" => "OemQuestion",
                ";" => "OemSemicolon",
                "'" => "OemQuotes",
                "[" => "OemOpenBrackets",
                "]" => "OemCloseBrackets",
                "\\" => "OemPipe",
                "`" => "OemTilde",
                _ => symbol // 保持原样（适用于大写字母、数字、F1-F12等）
            };
        }
    }


    /// <summary>
    /// One configured shortcut. Key is the gesture text parsed by HotKeyManager. HotKeyId is
    /// written on successful registration. LastExecuted and DebounceMs are read and updated under
    /// ShortcutService's debounce lock. A config with isRegister false stays in its profile but is
    /// never registered.
    /// </summary>
    public class ShortcutConfig
    {
        public string Key { get; set; }
        public string Description { get; set; }
        public Func<int, Window, Task> Handler { get; set; }
        public int HotKeyId { get; set; }
        /// <summary>
        /// MinValue makes the elapsed time huge, so the first press is never debounced.
        /// </summary>
        public DateTime LastExecuted { get; set; } = DateTime.MinValue;
        public int DebounceMs { get; set; } = 300; // 默认300毫秒防抖

        /// <summary>是否注册快捷键</summary>
        public bool isRegister { get; set; } = true;
    }

    // 窗口快捷键配置类
    public class WindowShortcutProfile
    {
        /// <summary>
        /// This value matches the dictionary key under which the profile is stored in
        /// ShortcutService.
        /// </summary>
        public int WindowType { get; set; }
        public List<ShortcutConfig> Shortcuts { get; set; } = new List<ShortcutConfig>();
    }

    /// <summary>
    /// A single instance is created on first access to Instance. It keeps profiles keyed by window
    /// type and registered configs keyed by window id. The registered lists hold the profile's own
    /// ShortcutConfig objects, so HotKeyId and LastExecuted are shared by every window registered
    /// from the same profile.
    /// </summary>
    public class ShortcutService
    {
        private static ShortcutService _instance;
        // 存储窗口快捷键的字典
        private readonly Dictionary<int, List<ShortcutConfig>> _windowShortcuts = new();
        // 各窗口类型的快捷键配置
        private readonly Dictionary<int, WindowShortcutProfile> _shortcutProfiles = new();
        // 防抖动锁对象
        private readonly object _debouncelock = new();
        /// <summary>
        /// This can stay null when the reporter cannot be resolved, so every use is written as
        /// _dataReporter?.
        /// </summary>
        private IDataReporter _dataReporter;

        private ShortcutService()
        {
            // Profiles are built before the reporter is resolved. Handlers read _dataReporter only
            // when they run, so the order does not matter to them.
            InitializeProfiles(); // 初始化配置
            try
            {
                _dataReporter = AppContext.ServiceProvider.GetRequiredService<IDataReporter>();
            }
            catch
            {

            }
        }

        public static ShortcutService Instance => _instance ??= new ShortcutService();

        /// <summary>
        /// The timestamp is stored before the handler runs, so the window is measured from the
        /// start of a press, and a handler that throws still counts. Example with DebounceMs 500: a
        /// press at t runs, a press at t+300 ms returns false, and a press at t+600 ms runs again.
        /// A false result means either debounced or failed.
        /// </summary>
        private async Task<bool> ExecuteWithDebounce(ShortcutConfig config, int windowId, Window window)
        {
            lock (_debouncelock)
            {
                var now = DateTime.Now;
                // The check and the update happen under one lock, so two near-simultaneous presses
                // cannot both pass.
                if ((now - config.LastExecuted).TotalMilliseconds < config.DebounceMs)
                {
                    return false; // 在防抖动时间内，忽略此次按键
                }
                config.LastExecuted = now;
            }

            try
            {
                // A null Handler throws here, and the catch below logs it like any other failure.
                await config.Handler(windowId, window);
                return true;
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged here, so the hot-key callback never sees them.
                AppContext.ServiceProvider?.GetService<ILogger<ShortcutService>>()?.LogError(ex, "快捷键执行失败 {0}", config.Key);
                return false;
            }
        }

        // 设置防抖间隔
        public void SetShortcutDebounceInterval(int windowType, string shortcutKey, int debounceMs)
        {
            // Only the first config with an exactly equal Key string changes, and an unknown type
            // or key is ignored. A later rebuild of the Multimedia profile from settings creates
            // new configs and drops this value.
            if (_shortcutProfiles.TryGetValue(windowType, out var profile))
            {
                var shortcut = profile.Shortcuts.Find(s => s.Key == shortcutKey);
                if (shortcut != null)
                {
                    shortcut.DebounceMs = debounceMs;
                }
            }
        }

        // 获取当前防抖状态
        public (bool isDebouncing, double elapsedMs, int requiredMs) GetShortcutDebounceStatus(int windowType, string shortcutKey)
        {
            // An unknown type or key reports (false, 0, 0). A config that never ran reports a very
            // large elapsed time and is not debouncing.
            if (!_shortcutProfiles.TryGetValue(windowType, out var profile))
                return (false, 0, 0);

            var shortcut = profile.Shortcuts.Find(s => s.Key == shortcutKey);
            if (shortcut == null)
                return (false, 0, 0);

            var elapsed = (DateTime.Now - shortcut.LastExecuted).TotalMilliseconds;
            return ((elapsed < shortcut.DebounceMs), elapsed, shortcut.DebounceMs);
        }

        /// <summary>
        /// Subscribes to setting changes, then builds the profiles. If the service provider or the
        /// event aggregator is missing, the subscription is skipped silently. By default Prism runs
        /// the callback on the publishing thread, so re-registration happens on whichever thread
        /// published the change.
        /// </summary>
        private void InitializeProfiles()
        {
            // 绑定窗口切换，销毁旧配置，创建新配置
           _ = AppContext.ServiceProvider?.GetService<IEventAggregator>()?.GetEvent<Domain.EventBus.SettingChanedEvent>().Subscribe(data =>
            {
                if (data.Key == "shortcutKey")
                {
                    // 重新注册快捷键
                    var multimediaType = Domain.Shared.WindowType.Multimedia;
                    // The window is fetched before the rebuild. Unregistering then reads the old
                    // configs and ids kept in _windowShortcuts, not the new profile. The
                    // Multimedia type number is also used as the window id, so that is the key
                    // these registrations are stored under.
                    var oldWindow = WindowManager.Instance.GetActiveWindow(multimediaType);
                    // 初始化配置
                    InitializeModelWindowShortcuts();
                    // With no active Multimedia window there is nothing to re-register. The new
                    // profile is registered the next time a Multimedia window opens.
                    if (oldWindow is null) return;
                    // 注销旧快捷键
                    UnregisterWindowShortcuts((int)multimediaType, oldWindow);
                    // 重新注册
                    RegisterWindowShortcuts((int)multimediaType, (int)multimediaType, oldWindow);
                }
            });

            // 初始化模型窗口快捷键配置
            InitializeModelWindowShortcuts();
            // 初始化托盘窗口快捷键配置
            InitializeTrayWindowShortcuts();
        }
        // 定义快捷按键配置
        private void InitializeModelWindowShortcuts()
        {
            // GetRequiredService throws when ISettingsService is not registered. That exception
            // reaches the caller.
            var setting = AppContext.ServiceProvider.GetRequiredService<ISettingsService>().SettingInfo;
            Dictionary<string, string> shortcuts;
            // A null ShortcutKey throws ArgumentNullException from Deserialize, which the
            // JsonException catch does not cover.
            try
            {
                // The JSON literal null yields a null dictionary and malformed JSON throws
                // JsonException; both end in an empty map and all defaults. Example:
                // {"recordKey":"CTRL+R"} gives recordKey "CTRL+R", while the other four keep their
                // defaults.
                shortcuts = JsonSerializer.Deserialize<Dictionary<string, string>>(setting.ShortcutKey) ?? new();
            }
            catch (JsonException)
            {
                shortcuts = new();
            }
            // When the controller cannot be resolved, the markup shortcut gets isRegister false
            // and is skipped at registration.
            var controller = AppContext.ServiceProvider?.GetService<IntelGameAssistantController>();

            // 从设置中获取的快捷键配置
            var recordKey = shortcuts.GetValueOrDefault("recordKey", "ALT+X");
            var microphoneKey = shortcuts.GetValueOrDefault("microphoneKey", "ALT+Z");
            var imKey = shortcuts.GetValueOrDefault("imKey", "ALT+T");
            var markupKey = shortcuts.GetValueOrDefault("markupKey", "ALT+Y");
            var multimediaKey = shortcuts.GetValueOrDefault("multimediaKey", "ALT+C");

            // 初始化模型窗口快捷键
            _shortcutProfiles[(int)Domain.Shared.WindowType.Multimedia] = new WindowShortcutProfile
            {
                WindowType = (int)Domain.Shared.WindowType.Multimedia,
                Shortcuts = {
                    new ShortcutConfig {
                        // Each handler captures its own gesture string and sends it back with the
                        // action, so the page learns which key fired.
                        Key = recordKey,
                        Description = "录音",
                        DebounceMs = 500,
                        Handler = async (windowId, window) =>
                        {
                            await SendShortcutActionAsync(windowId, 
                                "toggleRecording", 
                                recordKey
                            );
                        }
                    },
                    new ShortcutConfig {
                        Key = microphoneKey,
                        Description = "麦克风",
                        DebounceMs = 300,
                        Handler = async (windowId, window) =>
                        {
                            await SendShortcutActionAsync(windowId, 
                                "toggleMic", 
                                microphoneKey
                            );
                        }
                    },
                    new ShortcutConfig {
                        Key = imKey,
                        Description = "IM窗口",
                        DebounceMs = 200,
                        Handler = async (windowId, window) =>
                        {
                            await SendShortcutActionAsync(windowId, 
                                "toggleIMWindow", 
                                imKey
                            );
                        }
                    },
                    new ShortcutConfig {
                        Key = multimediaKey,
                        Description = "多媒体窗口",
                        DebounceMs = 250,
                        Handler = async (windowId, window) =>
                        {
                            // This toggles the active MultimediaNew window, whichever window's hot
                            // key fired. With none open, the press does nothing.
                            var multimediaWindow = WindowManager.Instance
                                .GetActiveWindow(Domain.Shared.WindowType.MultimediaNew);

                            if (multimediaWindow != null)
                            {
                                // Handlers run on a thread-pool task, so the window is changed
                                // through its Dispatcher. BeginInvoke is not awaited: the handler
                                // completes first, and errors inside the queued action never reach
                                // ExecuteWithDebounce.
                                multimediaWindow.Dispatcher.BeginInvoke(() =>
                                {
                                    // Each press flips the state. A minimized window is restored
                                    // and anything else is minimized, and each branch reports a
                                    // different event name.
                                    if (multimediaWindow.WindowState == WindowState.Minimized)
                                    {
                                        multimediaWindow.WindowState = WindowState.Normal;
                                        _dataReporter?.TrackEvent("ShortcutKeyPress", new Dictionary<string, object>
                                        {
                                            ["shortcut_key_name"] = "弹出窗口",
                                            ["shortcut_key_button"] = multimediaKey
                                        });
                                    }
                                    else
                                    {
                                        multimediaWindow.WindowState = WindowState.Minimized;
                                        _dataReporter?.TrackEvent("ShortcutKeyPress", new Dictionary<string, object>
                                        {
                                            ["shortcut_key_name"] = "攻略窗口最小化",
                                            ["shortcut_key_button"] = multimediaKey
                                        });
                                    }
                                });
                            }
                            await Task.CompletedTask;
                        }
                    },
                    new ShortcutConfig {
                        Key = markupKey,
                        Description = "标注",
                        DebounceMs = 250,
                        isRegister = controller?.IsSupportedIntelUltraCPU??false,
                        Handler = async (windowId, window) =>
                        {
                            // This runs on the thread-pool task. A missing GameMarkupController
                            // throws here, and ExecuteWithDebounce logs it.
                            AppContext.ServiceProvider.GetRequiredService<GameMarkupController>()
                                .OnPreviewMarkup();
                            await Task.CompletedTask;
                        }
                    }
                }
            };
        }

        // 把快捷键动作发送给窗口的页面
        private async Task SendShortcutActionAsync(int windowId, string message, string shortcutKey)
        {
            // An empty string is rejected too, with ArgumentNullException.
            if (string.IsNullOrEmpty(message))
                throw new ArgumentNullException(nameof(message));

            // 直接获取 IWebInterop 服务
            var webInterop = AppContext.ServiceProvider.GetRequiredService<IWebInterop>();
            // Example of the payload: Type "model_push", Data {action: "toggleMic", info:
            // {shortcut_key: "ALT+Z"}}, and Timestamp in Unix seconds.
            var data = new MessagePayload
            {
                Type = "model_push",
                Data = new Dictionary<string, object>
                {
                    ["action"] = message,
                    ["info"] = new JsonObject
                    {
                        ["shortcut_key"] = shortcutKey
                    }
                },
                Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds()
            };

            // 广播到目标窗口
            webInterop.Broadcast(windowId, data);

            // Broadcast is called synchronously. The await only keeps the async signature.
            await Task.CompletedTask;
        }


        // 定义托盘窗口快捷键配置
        private void InitializeTrayWindowShortcuts()
        {
        }

        /// <summary>
        /// 注册窗口级快捷键
        /// </summary>
        public void RegisterWindowShortcuts(int windowType, int windowId, Window window)
        {
            // windowType picks the profile. windowId keys the stored registrations and is passed
            // to every handler. An unknown type registers nothing.
            if (!_shortcutProfiles.TryGetValue(windowType, out var profile))
                return;

            var registeredShortcuts = new List<ShortcutConfig>();

            foreach (var config in profile.Shortcuts)
            {
                if (!config.isRegister) continue;
                // The callback is invoked from the message pump. Task.Run moves the debounce and
                // the handler off the UI thread so the pump is not blocked. The empty catch covers
                // whatever ExecuteWithDebounce itself does not.
                Action callback = () =>
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await ExecuteWithDebounce(config, windowId, window);
                        }
                        catch
                        {
                        }
                    });
                };

                // A gesture that fails to parse or register returns -1 and is left out silently.
                int id = HotKeyManager.RegisterHotKey(window, config.Key, callback);
                if (id > 0)
                {
                    config.HotKeyId = id;
                    registeredShortcuts.Add(config);
                }
            }

            // Assigning replaces any list already stored for this windowId. Call
            // UnregisterWindowShortcuts first, as the settings handler does, so earlier ids are
            // released.
            if (registeredShortcuts.Count > 0)
            {
                _windowShortcuts[windowId] = registeredShortcuts;
            }
        }

        /// <summary>
        /// 注销窗口级快捷键
        /// </summary>
        public void UnregisterWindowShortcuts(int windowId, Window window)
        {
            // A window with no successful registrations has no entry, so there is nothing to
            // release.
            if (!_windowShortcuts.TryGetValue(windowId, out var shortcuts))
                return;
            if(shortcuts.Count == 0) return;
            foreach (var shortcut in shortcuts)
            {
                // HotKeyId comes from the shared config object. It holds the id from that config's
                // most recent registration.
                HotKeyManager.UnregisterHotKey(window, shortcut.HotKeyId);
            }
            _windowShortcuts.Remove(windowId);
        }

        /// <summary>
        /// 获取窗口注册的快捷键
        /// </summary>
        public List<ShortcutConfig> GetWindowShortcuts(int windowId)
        {
            // This returns the stored list itself, not a copy. A window without registrations gets
            // a new empty list.
            return _windowShortcuts.TryGetValue(windowId, out var shortcuts)
                ? shortcuts
                : new List<ShortcutConfig>();
        }

        /// <summary>
        /// 获取窗口配置文件
        /// </summary>
        public WindowShortcutProfile GetWindowProfile(int windowType)
        {
            return _shortcutProfiles.TryGetValue(windowType, out var profile)
                ? profile
                : null;
        }

        /// <summary>
        /// 设置窗口配置文件
        /// </summary>
        public void SetWindowProfile(int windowType, WindowShortcutProfile profile)
        {
            // Registered hot keys keep their old configs until the window is unregistered and
            // registered again.
            _shortcutProfiles[windowType] = profile;
        }

        /// <summary>
        /// 添加快捷键到窗口配置
        /// </summary>
        public void AddShortcutToProfile(int windowType, ShortcutConfig shortcutConfig)
        {
            // An unknown window type is ignored. A profile has to be set first.
            if (_shortcutProfiles.TryGetValue(windowType, out var profile))
            {
                profile.Shortcuts.Add(shortcutConfig);
            }
        }

        /// <summary>
        /// 获取所有快捷配置信息
        /// </summary>
        public Dictionary<int, List<ShortcutConfig>> GetAllShortcuts()
        {
            // The dictionary is copied, but the lists and configs inside it are the live ones.
            return new Dictionary<int, List<ShortcutConfig>>(_windowShortcuts);
        }

        /// <summary>
        /// 获取所有配置文件
        /// </summary>
        public Dictionary<int, WindowShortcutProfile> GetAllProfiles()
        {
            return new Dictionary<int, WindowShortcutProfile>(_shortcutProfiles);
        }

        /// <summary>
        /// 重置所有快捷键防抖状态
        /// </summary>
        public void ResetAllDebounceStates()
        {
            // It takes the same lock as ExecuteWithDebounce, so a reset cannot land between
            // another press's check and its timestamp update.
            lock (_debouncelock)
            {
                foreach (var profile in _shortcutProfiles.Values)
                {
                    foreach (var shortcut in profile.Shortcuts)
                    {
                        shortcut.LastExecuted = DateTime.MinValue;
                    }
                }
            }
        }

        /// <summary>
        /// 获取当前防抖状态信息
        /// </summary>
        public Dictionary<string, object> GetDebounceStatistics()
        {
            // Counts every config in every profile, including configs with isRegister false and
            // profiles that have never been registered. It reads without the debounce lock.
            var stats = new Dictionary<string, object>();
            var totalShortcuts = 0;
            var debouncingCount = 0;

            foreach (var profile in _shortcutProfiles.Values)
            {
                foreach (var shortcut in profile.Shortcuts)
                {
                    totalShortcuts++;
                    // Example: DebounceMs 250 and last run 100 ms ago gives 100 < 250, so the
                    // config counts as an active debounce.
                    var elapsed = (DateTime.Now - shortcut.LastExecuted).TotalMilliseconds;
                    if (elapsed < shortcut.DebounceMs)
                    {
                        debouncingCount++;
                    }
                }
            }

            stats["totalShortcuts"] = totalShortcuts;
            stats["activeDebounces"] = debouncingCount;
            stats["timestamp"] = DateTime.Now;

            return stats;
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup(Window window)
        {
            // HotKeyManager drops every hot key, not only this window's. Profiles are kept, so
            // RegisterWindowShortcuts can rebuild registrations afterwards.
            HotKeyManager.UnregisterAll(window);
            _windowShortcuts.Clear();
            ResetAllDebounceStates();
        }
    }
}
