/*
 * Answers requests from web pages: each public method takes the request as JSON text (or nothing)
 * and returns JSON text with a success flag plus data, message or error. Requests read and change
 * shared state in UserState, AppContext and the settings service, keep values encrypted in files
 * under the data folder, and open, close, show or move windows through WindowManager and the pet
 * window manager. Some calls depend on earlier ones: SecureLoad reads what SecureSave wrote,
 * getUserInfo serves what updateUserInfo fetched, and GetChatInfo and GetStatusInfo return what
 * SetChatInfo and SetStatusInfo kept. Most methods catch their own exceptions into the reply, but
 * GetCommonHeader, GetAppState, SetUserToken, the pet show and hide methods and the private window
 * openers let them reach the caller.
 */
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.Live2d;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure.Device;
using AIPetDesktop.Infrastructure.Singleton;
using AIPetDesktop.Infrastructure.Storage;
using AIPetDesktop.Infrastructure.Win32;
using AIPetDesktop.Shell.Controls;
using AIPetDesktop.Shell.Controls.WebWindow;
using AIPetDesktop.Shell.ViewModel.WebWindow;
using AIPetDesktop.Shell.WindowManagement;
using AIPetDesktop.Shell.WindowManagement.ExtScreen;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Wpf;
using Prism.Events;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Threading;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WebInterop
{
    public partial class WebRequestHandler
    {
        /// <summary>
        /// Written to only by updateUserInfo and CheckUpdate, which log failures before replying
        /// with the exception message.
        /// </summary>
        ILogger<WebRequestHandler> logger;
        /// <summary>
        /// 桌宠窗口管理器
        /// </summary>
        private PetWindowManager _petWindowManager;

        private IEventAggregator _eventAggregator;

        /// <summary>
        /// Extra entropy passed to every encrypt and decrypt call below; SecureLoad can only read
        /// files that SecureSave wrote with the same bytes, so changing this string or the encoding
        /// leaves existing files unreadable.
        /// </summary>
        private readonly byte[] Entropy = Encoding.Default.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Keeps the pet window manager that the mode, state and visibility methods call.
        /// </summary>
        public WebRequestHandler(ILogger<WebRequestHandler> logger, PetWindowManager petWindowManager, IEventAggregator eventAggregator)
        {
            this.logger = logger;
            _petWindowManager = petWindowManager;
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// 将文件名解析为数据目录下的完整路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string ResolveDataFilePath(string fileName)
        {
            // An empty or null data path falls back to the process's current directory, made
            // absolute so the prefix check below compares full paths.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(AppContext.DataPath) ? "." : AppContext.DataPath);
            // GetFullPath collapses ".." segments, so "..\x" under a base of C:\App\data becomes
            // C:\App\x before the check; a rooted fileName such as D:\x replaces the base entirely
            // in Path.Combine.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The trailing separator keeps a sibling folder from passing: with base C:\App\data,
            // the path C:\App\data2\f starts with "C:\App\data" but not with "C:\App\data\".
            var baseWithSeparator = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            // Case is ignored because Windows paths are; any path outside the folder throws, which
            // the Secure* methods turn into their generic error reply.
            if (!fullPath.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("File name is outside the data folder");
            }
            return fullPath;
        }

        /// <summary>
        /// 获取公共请求头
        /// </summary>
        /// <returns></returns>
        public string GetCommonHeader()
        {
            // Wraps AppContext's common headers in the success envelope; with no try block, a
            // failure here reaches the caller as an exception.
            var headers = AppContext.GetCommonHeader();
            var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
            return JsonSerializer.Serialize(new { success = true, data = headers });
        }

        /// <summary>
        /// 获取应用基本信息
        /// </summary>
        /// <returns></returns>
        public string GetAppState()
        {
            // Like GetCommonHeader, this has no try block, so errors from AppContext.GetAppState
            // propagate.
            return JsonSerializer.Serialize(new { success = true, data = AppContext.GetAppState() });
        }

        /// <summary>
        /// 设置Token
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SetUserToken(string data)
        {
            // Reads the string under "data"; a missing key or a JSON null sets the token to null,
            // while a non-string value or malformed JSON throws out of the method, since nothing
            // here catches.
            UserState.Token = JsonNode.Parse(data)?["data"]?.GetValue<string>();
            return JsonSerializer.Serialize(new { success = true, message = "" });
        }

        /// <summary>
        /// 存储数据（加密）
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SecureSave(string data)
        {
            try
            {
                // Expects {"info":{"fileName":"...","value":...}}; value may be any JSON,
                // including an object or array.
                var jsonData = JsonNode.Parse(data);
                var fileName = jsonData?["info"]?["fileName"]?.GetValue<string>();
                var value = jsonData?["info"]?["value"];
                // A JSON null value arrives as a C# null node, so storing null is refused as
                // invalid data just like a missing key.
                if (value != null && fileName != null)
                {
                    // The value is stored as its JSON text, e.g. {"a":1} becomes the UTF-8 bytes
                    // of `{"a":1}`, which SecureLoad parses back into the same structure.
                    var jsonString = value.ToJsonString();
                    var bytes = Encoding.UTF8.GetBytes(jsonString);
                    // FileMode.Create truncates an existing file, so saving under a name replaces
                    // its earlier value.
                    using (var outputStream = new FileStream(ResolveDataFilePath(fileName), FileMode.Create, FileAccess.Write))

                    {
                        // The current-user scope ties the stored bytes to the Windows account;
                        // SecureLoad must pass the same scope and entropy.
                        SecurityStorage.EncryptDataToStream(bytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser, outputStream);

                    }

                    return JsonSerializer.Serialize(new { success = true});
                }
                // Invalid input reports its text under "error".
                return JsonSerializer.Serialize(new {  success = false ,error="Invalid data"});
            }
            catch
            {
                // Any failure, from bad JSON to a name outside the data folder or an I/O error,
                // collapses into this one message.
                return JsonSerializer.Serialize(new {  success = false ,error = "Error while saving data" });
            }
        }

        /// <summary>
        /// 删除数据（加密）
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SecureDelete(string data)
        {
            try
            {
                var jsonData = JsonNode.Parse(data);
                var fileName = jsonData?["info"]?["fileName"]?.GetValue<string>();
                // Only the file name is needed; anything under "info.value" is ignored.
                if ( fileName != null)
                {
                    // The same folder check as saving applies, so only files inside the data
                    // folder can be removed.
                    SecurityStorage.DeleteIsolateFile(ResolveDataFilePath(fileName));
                    return JsonSerializer.Serialize(new { success =true});
                }
                return JsonSerializer.Serialize(new {success = false, error="Invalid data"});
            }
            catch
            {
                // Unlike the "error" key in the invalid-data reply, this failure text is under
                // "message"; callers reading either must check both keys.
                return JsonSerializer.Serialize(new {success = false, message = "Error while deleteing data" });
            }
        }

        /// <summary>
        /// 读取数据（加密）
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string SecureLoad(string data)
        {
            try
            {
                var jsonData = JsonNode.Parse(data);
                var fileName = jsonData?["info"]?["fileName"]?.GetValue<string>();
                // A missing fileName makes Path.Combine throw, and a file that was never saved
                // makes FileMode.Open throw; both end in the catch.
                using (var fileStream = new FileStream(ResolveDataFilePath(fileName), FileMode.Open, FileAccess.Read))
                {
                    // Decrypts with the same entropy and scope SecureSave used, so a file written
                    // by another account or with other entropy fails here.
                    var bytes = SecurityStorage.DecryptDataFromStream(Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser, fileStream);
                    // The stored JSON text is parsed back into a node so the reply carries it as
                    // JSON rather than as a quoted string.
                    var storedValue = JsonNode.Parse(Encoding.UTF8.GetString(bytes));
                    return JsonSerializer.Serialize(new { success =true, data = storedValue });
                }

            }
            catch
            {
                // Missing files, decryption failures and unparsable contents all produce this same
                // reply.
                return JsonSerializer.Serialize(new {  success =false, error = "Error while reading data" });
            }

        }

        /// <summary>
        /// 获取屏幕信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetScreenInfo(string data)
        {
            try
            {
                var req = JsonNode.Parse(data);
                // The number is cast straight to WindowType without a range check; a missing
                // "windowId" throws a NullReferenceException that the catch turns into its
                // message.
                var windowId = req["windowId"].GetValue<int>();
                var window = WindowManager.Instance.GetActiveWindow((WindowType)windowId);
                if (window == null)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "目标窗口不存在"
                    });
                }
                // The window is only checked for existence; the bounds reported are always the
                // primary screen's, not those of the screen holding that window.
                var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;

                if (primaryScreen == null)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "主屏幕信息获取失败"
                    });
                }
                // Property names are emitted as written, so this reply uses Width, Height, X and
                // Y, while GetDetailedScreenInfo uses lower-case names.
                var screenInfo = new
                {
                    Width = primaryScreen.Bounds.Width,
                    Height = primaryScreen.Bounds.Height,
                    X = primaryScreen.Bounds.X,
                    Y = primaryScreen.Bounds.Y
                };
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = screenInfo,

                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned here, whereas most other handlers return
                // ex.ToString() with the stack trace.
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// 获取当前窗口尺寸及位置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetCurrentWindowBounds(string data)
        {
            try
            {
                var req = JsonNode.Parse(data);
                var windowId = req["windowId"].GetValue<int>();
                var window = WindowManager.Instance.GetActiveWindow((WindowType)windowId);
                if (window != null)
                {
                    // WPF Width, Height, Left and Top are in device-independent units, while
                    // GetScreenInfo's WinForms bounds are in pixels, so the two need not match on
                    // a scaled display.
                    var windowBounds = new
                    {
                        Width = window.Width,
                        Height = window.Height,
                        X = window.Left,
                        Y = window.Top
                    };
                    return JsonSerializer.Serialize(new
                    {
                        success = true,
                        data = windowBounds,
                    });
                }
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = "窗口不存在"
                });
            }
            catch (Exception ex)
            {
                // message holds the full exception text including stack trace.
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 判断窗口是否存在
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string IsWindowOpen(string data)
        {
            try
            {
                var req = JsonNode.Parse(data);
                var windowId = req["windowId"].GetValue<int>();
                var window = WindowManager.Instance.GetActiveWindow((WindowType)windowId);
                // Success only means the request was understood; the answer itself is the boolean
                // in data.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = window != null

                });
            }
            catch (Exception ex)
            {
                // A malformed request gives success false and data false, with no message.
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    data = false
                });
            }
        }

        /// <summary>
        /// 打开多媒体窗口
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>

        private async Task<string> OpenMultiMediaWindow(string data)
        {
            // The whole request body is the model; only a JSON null yields null here, while
            // malformed JSON throws to the caller because this method has no try block.
            var model = JsonSerializer.Deserialize<MultimediaModel>(data);
            if (model == null)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = "数据为空"
                });
            }
            // An open multimedia window is reused: its content is replaced and it is activated
            // rather than a second window being created.
            if (WindowManager.Instance.GetActiveWindow(WindowType.MultimediaOutput) is MultiMediaWindow window)
            {
                await window.Update(model);
                window.Activate();
            }
            else
            {

                // The pattern fails both when creation returns null and when it returns a window
                // of another type.
                if (await WindowManager.Instance.TryCreateDefaultWindow(WindowType.MultimediaOutput) is not MultiMediaWindow newWindow)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "创建 MultiMediaWindow 失败"
                    });
                }
                // Content is loaded before Show so the new window first appears with the requested
                // media.
                await newWindow.Update(model);
                newWindow.Show();
            }
            return JsonSerializer.Serialize(new
            {
                success = true
            });


        }

        private async Task<string> OpenActivityWindow(string url)
        {
            // The open window is looked up before the address is checked, but nothing changes
            // unless the url is non-empty.
            var window = WindowManager.Instance.GetActiveWindow(WindowType.ActionCenterWindow);

            if (string.IsNullOrEmpty(url))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = "url is null",
                });
            }
            if (window is ActivityCenterWindow activityWindow)
            {
                // Reusing the open window only swaps its address.
                activityWindow.Source = url;

                WindowUtility.BringToFront(activityWindow);
            }
            else
            {
                // A new window takes the default activity-window settings with only the address
                // replaced.
                var config = WindowManager.GetDefaultConfig(WindowType.ActionCenterWindow);

                config.Url = url;

                // A null result means the manager could not create the window; nothing is shown
                // then.
                var newWindow = await WindowManager.Instance.TryCreateWindow(config);

                if (newWindow == null)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "窗口创建失败"
                    });
                }
                WindowUtility.BringToFront(newWindow);
                newWindow.Show();
            }
            return JsonSerializer.Serialize(new
            {
                success = true
            });
        }

        /// <summary>
        /// 关闭其他窗口
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string CloseWindow(string data)
        {
            try
            {
                var req = JsonNode.Parse(data);
                var windowId = req["windowId"].GetValue<int>();
                var window = WindowManager.Instance.GetActiveWindow((WindowType)windowId);
                // A window that is not open is not an error: the reply is success true either way.
                window?.Close();
                return JsonSerializer.Serialize(new { success = true });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.ToString() });
            }
        }

        /// <summary>
        /// 获取详细的屏幕信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetDetailedScreenInfo(string data = "")
        {
            try
            {
                var screenService = ScreenDetectionService.Instance;
                // The list of screens is passed through as the service builds it; only the primary
                // screen is reshaped here.
                var screensInfo = screenService.GetDetailedScreenInfo();
                var primary = screenService.GetPrimaryScreen();
                
                // A null primary screen makes the property reads throw, which the catch reports.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = new
                    {
                        screensInfo = screensInfo,
                        primaryScreen = new
                        {
                            deviceName = primary.DeviceName,
                            bounds = new
                            {
                                x = primary.Bounds.X,
                                y = primary.Bounds.Y,
                                width = primary.Bounds.Width,
                                height = primary.Bounds.Height
                            },
                            workingArea = new
                            {
                                x = primary.WorkingArea.X,
                                y = primary.WorkingArea.Y,
                                width = primary.WorkingArea.Width,
                                height = primary.WorkingArea.Height
                            },
                            isPrimary = primary.IsPrimary
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 切换到悬浮球模式
        /// </summary>
        /// <param name="data">参数数据</param>
        /// <returns>操作结果</returns>
        public async Task<string> SwitchToSuspendedBallModel(string data = "")
        {
            try
            {
                // Persisting the mode, notifying the page and checking bounds happen only when
                // SetSuspendedBallMode returns true; otherwise the reply is still success true
                // with nothing else done.
                if (_petWindowManager.SetSuspendedBallMode(true)) {

                    // 保存状态到配置文件
                    try
                    {
                        var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
                        // The settings service takes a JsonNode, so the mode string is parsed from
                        // its quoted JSON form into a string value node.
                        var modeValue = JsonNode.Parse("\"suspended\"");
                        // A failure to save is swallowed so the mode change already applied is
                        // still reported and announced.
                        await settingsService.SetSettingInfoByKey("petDisplayMode", modeValue);
                    }
                    catch (Exception ex)
                    {
                        // 保存失败，忽略
                    }

                    // The event payload is itself serialized to text, so the page receives a JSON
                    // string inside the partner_event message.
                    AppContext.ServiceProvider.GetRequiredService<IWebInterop>().Notify((int)WindowType.Live2D_HOST_WINDOW, "partner_event", JsonSerializer.Serialize(new { eventName = "changeSuspendedBallMode", data = true }));
                    if (WindowManager.Instance.GetActiveWindow(WindowType.Live2D_HOST_WINDOW) is TransparentWebWindow window)
                    {
                        // Only the Live2D host window when it is a TransparentWebWindow gets the
                        // boundary check after the size change.
                        window.TriggerBoundaryCheck("SwitchToSuspendedBallModel",true);
                    }
                }
                return JsonSerializer.Serialize(new
                {
                    success = true,
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 切换到桌宠窗口模式
        /// </summary>
        /// <param name="data">参数数据</param>
        /// <returns>操作结果</returns>
        public async Task<string> SwitchToPetDesktopModel(string data = "")
        {
            try
            {
                // Mirror of SwitchToSuspendedBallModel with the flag false, the saved mode
                // "desktop" and data false in the event.
                if (_petWindowManager.SetSuspendedBallMode(false)) {

                    // 保存状态到配置文件
                    try
                    {
                        var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
                        var modeValue = JsonNode.Parse("\"desktop\"");
                        await settingsService.SetSettingInfoByKey("petDisplayMode", modeValue);
                    }
                    catch (Exception ex)
                    {
                        // 保存失败，忽略
                    }

                    AppContext.ServiceProvider.GetRequiredService<IWebInterop>().Notify((int)WindowType.Live2D_HOST_WINDOW, "partner_event", JsonSerializer.Serialize(new { eventName = "changeSuspendedBallMode", data = false }));
                    if (WindowManager.Instance.GetActiveWindow(WindowType.Live2D_HOST_WINDOW) is TransparentWebWindow window)
                    {
                        window.TriggerBoundaryCheck("SwitchToPetDesktopModel", true);
                    }
                }
                return JsonSerializer.Serialize(new
                {
                    success = true,
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 获取当前窗口模式
        /// </summary>
        /// <param name="data">参数数据</param>
        /// <returns>当前模式信息</returns>
        public string GetCurrentMode(string data = "")
        {
            try
            {
                // Both values come from the pet window manager, so they reflect the last
                // successful mode switch.
                var isSuspendedBall = _petWindowManager.IsSuspendedBallMode();

                var modeName = _petWindowManager.GetCurrentModeName();
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = new
                    {
                        isSuspendedBallMode = isSuspendedBall,
                        currentMode = modeName,
                        description = isSuspendedBall ? "悬浮球模式" : "Live2D桌宠模式"
                    }
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 获取桌宠窗口状态
        /// </summary>
        /// <returns>窗口状态信息</returns>
        public string GetPetWindowState()
        {
            try
            {
                var petWindow = _petWindowManager?.GetPetWindow();
                // Hidden and Collapsed both count as not visible, and a missing window gives
                // false.
                var isVisible = petWindow?.Visibility == Visibility.Visible;
                // A missing manager reports the desktop mode rather than failing.
                var isSuspendedBallMode = _petWindowManager?.IsSuspendedBallMode() ?? false;

                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = new
                    {
                        isVisible = isVisible,
                        isSuspendedBallMode = isSuspendedBallMode,
                        exists = petWindow != null
                    }
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 隐藏桌宠窗口
        /// </summary>
        /// <returns>操作结果</returns>
        public string HidePetDesktopWindow()
        {
            var window = WindowManager.Instance.GetActiveWindow(WindowType.Live2D_HOST_WINDOW);
            if (window != null)
            {
                // The event goes out only when PetWindowVisibleSwitch returns true; the reply is
                // success either way.
                if (_petWindowManager.PetWindowVisibleSwitch(window, false))
                {
                    // The event name is matched by pages exactly as spelled, and it is addressed
                    // with WindowType.NONE rather than the host window's number.
                    AppContext.ServiceProvider.GetRequiredService<IWebInterop>().Notify((int)WindowType.NONE, "partner_event", JsonSerializer.Serialize(new { eventName = "changePetWindowVisbility", data = false }));

                }
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = "success"
                });
            }
            else
            {
                // Failure text is under "data" here, not "message".
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    data = "window is null"
                });
            }

        }

        /// <summary>
        /// 显示桌宠窗口
        /// </summary>
        /// <returns>操作结果</returns>
        public string ShowPetDesktopWindow()
        {
            var window = WindowManager.Instance.GetActiveWindow(WindowType.Live2D_HOST_WINDOW);
            if (window != null)
            {
                if (_petWindowManager.PetWindowVisibleSwitch(window, true))
                {
                    AppContext.ServiceProvider.GetRequiredService<IWebInterop>().Notify((int)WindowType.NONE, "partner_event", JsonSerializer.Serialize(new { eventName = "changePetWindowVisbility", data = true }));
                }
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = "success"
                });
            }
            else
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    data = "window is null"
                });
            }

        }

        /// <summary>
        /// 获取全局数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string getGlobalData(string data)
        {
            try
            {
                var req = JsonNode.Parse(data);
                // The key sits under "data", unlike the settings methods which read "info".
                var key = req["data"]["key"].GetValue<string>();
                // Only "model_info" is served; any other key gives success false with no message.
                if (key == "model_info")
                {
                    object modelInfo;
                    try
                    {
                        // Model info held as JSON text is embedded as JSON: {"id":3} comes back as
                        // an object, not a quoted string.
                        modelInfo = JsonSerializer.Deserialize<JsonElement>(UserState.ModelInfo);
                    }
                    catch (Exception)
                    {
                        // Text that is not JSON is returned as a plain string, and a null value
                        // makes Deserialize throw so null is returned.
                        modelInfo = UserState.ModelInfo;
                    }

                    return JsonSerializer.Serialize(new
                    {
                        success = true,
                        data = new
                        {
                            value = modelInfo
                        }
                    });
                }
                else
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                    });
                }

            }
            catch (Exception e)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = e.ToString()
                });
            }




        }

        /// <summary>
        /// 获取appsetting.json的SettingInfo配置数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetSettingInfo(string data)
        {
            try
            {
                var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
                var settingInfo = settingsService.SettingInfo;
                
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = settingInfo
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 获取appsetting.json文件中的某个属性
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetSettingInfoByKey(string data)
        {
            try
            {
                var jsonData = JsonNode.Parse(data);
                var key = jsonData["info"]["key"].GetValue<string>();
                var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
                var settingInfo = settingsService.SettingInfo;
                
                // Keys are matched against each property's ConfigurationKeyName, case-sensitively;
                // the C# property name itself never matches, and properties without the attribute
                // are skipped.
                var property = typeof(SettingInfo).GetProperties()
                    .FirstOrDefault(p => p.GetCustomAttribute<ConfigurationKeyNameAttribute>()?.Name == key);
                
                if (property != null)
                {
                    // The value is read from the live settings object, so it reflects any earlier
                    // SetSettingInfoByKey in this run.
                    var value = property.GetValue(settingInfo);
                    return JsonSerializer.Serialize(new
                    {
                        success = true,
                        data = value
                    });
                }
                else
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "Key not found"
                    });
                }
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 设置appsetting.json文件中的某个属性值，如果文件中不存在则创建
        /// </summary>
        /// <param name="data">包含key和value的数据</param>
        /// <returns></returns>
        public async Task<string> SetSettingInfoByKey(string data)
        {
            // Invoke starts the async lambda on the UI thread and returns its Task, which is
            // awaited here; the code after each await inside it resumes there too, so the theme
            // change runs on the UI thread.
            return await Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var jsonData = JsonNode.Parse(data);
                    var key = jsonData["info"]["key"].GetValue<string>();
                    var valueNode = jsonData["info"]["value"];
                    var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
                    // The setting is saved before it is applied, so a failure while applying still
                    // leaves it saved but replies success false.
                    await settingsService.SetSettingInfoByKey(key, valueNode);

                    if (key == "themeMode")
                    {
                        // Any value other than "dark" selects the light theme; a null or
                        // non-string value throws and is caught.
                        var isDarkMode = valueNode.GetValue<string>() == "dark";
                        BasicTheme.SetBasicTheme(isDarkMode);
                    }
                    else if (key == "language" && valueNode != null && valueNode.GetValue<string>() != UserState.Language)
                    {
                        // Only the primary subtag is kept: "zh-CN" becomes "zh". The comparison
                        // above uses the full value, so "en-US" against a stored "en" still
                        // reassigns "en".
                        UserState.Language = valueNode.GetValue<string>().Split('-')[0];
                    }

                    return JsonSerializer.Serialize(new
                    {
                        success = true,
                    });
                }
                catch (Exception ex)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = ex.ToString()
                    });
                }
            });
        }

        /// <summary>
        /// 获取状态信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetStatusInfo(string data)
        {
            try
            {

                // Returns whatever SetStatusInfo last kept, or null before any page has set it.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = UserState.StatusInfo,
                });
            }
            catch (Exception e)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = e.ToString()
                });
            }
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public string getUserInfo(string data)
        {
            try
            {
                // Only what updateUserInfo last fetched is served; nothing is requested here.
                var userInfo = UserState.UserInfo;
                if (userInfo == null)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "用户信息不存在"
                    });
                }
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = userInfo
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 从服务端更新用户信息
        /// </summary>
        public async Task<string> updateUserInfo()
        {
            try
            {
                // The backend's answer is kept as it is; the token in the common headers names
                // the user.
                var userInfo = await BackendClient.GetJsonAsync(ProductConfig.UserInfoUrl);
                // The assignment follows the await, so a failed request leaves the previously
                // cached user info in place.
                UserState.UserInfo = userInfo;
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = userInfo
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is returned to the page; the full exception goes to
                // the log.
                logger.LogError(ex, "更新用户信息失败");
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// 切换账号：退出当前用户，回到首页
        /// </summary>
        public async Task<string> switchAccount(string data)
        {
            try
            {
                // Clears the user's data and deletes the saved token, so the next start is signed
                // out as well.
                UserState.ClearUserData();
                // The start page is taken from the default index-window settings.
                var startPage = WindowManager.GetDefaultConfig(WindowType.IndexWindow).Url;
                var window = WindowManager.Instance.GetActiveWindow(WindowType.IndexWindow);
                // An open index window is navigated back to the start page rather than replaced.
                if (window is WebWindowBase indexWindow)
                {
                    // Window changes go through the dispatcher so they run on the UI thread
                    // whatever thread this method continues on.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        indexWindow.Source = startPage;
                        indexWindow.BringToFront();
                    });
                }
                else
                {
                    // A closed index window is opened again; it starts on its start page.
                    var newWindow = await WindowManager.Instance.TryCreateDefaultWindow(WindowType.IndexWindow);
                    // User data is already cleared at this point, so a failed creation leaves the
                    // user signed out with no index window.
                    if (newWindow == null)
                    {
                        return JsonSerializer.Serialize(new
                        {
                            success = false,
                            message = "窗口创建失败"
                        });
                    }
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        newWindow.Show();
                        newWindow.BringToFront();
                    });
                }
                return JsonSerializer.Serialize(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 设置聊天信息
        /// </summary>
        public string SetChatInfo(string data)
        {
            // Stores the request's "info" node as the chat info through KeepPageInfo.
            return KeepPageInfo(data, info => UserState.ChatInfo = info);
        }

        /// <summary>
        /// 获取聊天信息
        /// </summary>
        public string GetChatInfo(string data)
        {
            try
            {
                // Like GetStatusInfo: null while no page has set it.
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = UserState.ChatInfo
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 设置状态信息
        /// </summary>
        public string SetStatusInfo(string data)
        {
            // Same path as SetChatInfo, storing into the status info instead.
            return KeepPageInfo(data, info => UserState.StatusInfo = info);
        }

        /// <summary>
        /// Keeps the request's "info" (the page's chat or status info); success false without it.
        /// </summary>
        private static string KeepPageInfo(string data, Action<JsonNode> keep)
        {
            try
            {
                // Both a missing "info" and a JSON null count as empty.
                var info = JsonNode.Parse(data)?["info"];
                if (info == null)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "数据为空"
                    });
                }
                // The stored node is the parsed one and still has the request object as its
                // parent, so it must be cloned or detached before adding it to another JsonObject
                // or JsonArray.
                keep(info);
                return JsonSerializer.Serialize(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 获取系统信息
        /// </summary>
        public string GetSystemInfo()
        {
            try
            {
                // Reads the first CPU's name from the registry; a missing key or value gives null,
                // which becomes an empty string below.
                var processor = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;
                // GlobalMemoryStatusEx requires dwLength to hold the structure's size before the
                // call; here that is 64 bytes.
                var memory = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                // Fills the physical memory totals in bytes.
                GlobalMemoryStatusEx(ref memory);
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = new
                    {
                        os = RuntimeInformation.OSDescription,
                        osVersion = Environment.OSVersion.VersionString,
                        architecture = RuntimeInformation.OSArchitecture.ToString(),
                        processor = processor?.Trim() ?? "",
                        // Logical processors.
                        cores = Environment.ProcessorCount,
                        totalMemory = memory.ullTotalPhys,
                        availableMemory = memory.ullAvailPhys,
                        appVersion = AppContext.AppVersion,
                        deviceId = DeviceInfoManager.GetNativeDeviceId()
                    }
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// Sequential layout mirrors the Win32 MEMORYSTATUSEX structure; field order and types must
        /// stay as they are, giving 4 + 4 + 7 × 8 = 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// SetLastError keeps the Win32 error code available through Marshal.GetLastWin32Error, and
        /// the BOOL return is marshalled as a 4-byte value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        /// <summary>
        /// 用默认浏览器打开地址
        /// </summary>
        public string OpenUrl(string data)
        {
            try
            {
                // The address is read from "data.url"; a missing one fails TryCreate below.
                var url = JsonNode.Parse(data)?["data"]?["url"]?.GetValue<string>();
                // Only absolute http and https addresses are handed to the shell.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "无效的地址"
                    });
                }
                // Uri.Scheme is lower-case, so "HTTP" in the input still matches; AbsoluteUri
                // passes the escaped form to the shell.
                OpenInBrowser(uri.AbsoluteUri);
                return JsonSerializer.Serialize(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// Opens the address in the default browser.
        /// </summary>
        private static void OpenInBrowser(string url)
        {
            // UseShellExecute lets the system open the address with its registered handler; Start
            // may return null when no new process is started, so Dispose is conditional.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }

        /// <summary>
        /// 打开QQ登录页
        /// </summary>
        public async Task<string> OpenQQLogin()
        {
            try
            {
                // Null and empty both count as not configured, and no window is opened then.
                if (string.IsNullOrEmpty(ProductConfig.QQLoginUrl))
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "QQ登录地址未配置"
                    });
                }
                // The window's default config loads ProductConfig.QQLoginUrl; an open one is
                // brought to the front.
                var window = WindowManager.Instance.GetActiveWindow(WindowType.QQLogin)
                    ?? await WindowManager.Instance.TryCreateDefaultWindow(WindowType.QQLogin);
                // Null only when no window was open and creation also failed.
                if (window == null)
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "窗口创建失败"
                    });
                }
                // Show and BringToFront run through the dispatcher on the UI thread.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    window.Show();
                    window.BringToFront();
                });
                return JsonSerializer.Serialize(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 打开Google登录页
        /// </summary>
        public string OpenGoogleLogin()
        {
            try
            {
                // Null and empty both count as not configured, and the browser is not launched
                // then.
                if (string.IsNullOrEmpty(ProductConfig.GoogleLoginUrl))
                {
                    return JsonSerializer.Serialize(new
                    {
                        success = false,
                        message = "Google登录地址未配置"
                    });
                }
                // Google's sign-in is done in the system browser, not in a web window.
                OpenInBrowser(ProductConfig.GoogleLoginUrl);
                return JsonSerializer.Serialize(new
                {
                    success = true
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.ToString()
                });
            }
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        public async Task<string> CheckUpdate(string data)
        {
            try
            {
                // The update address answers {"version": "x.y.z", "downloadUrl": "..."} for the
                // channel and version in the common headers.
                var latest = await BackendClient.GetJsonAsync(ProductConfig.UpdateCheckUrl);
                // A missing field or a null response becomes an empty string rather than an error.
                var latestVersion = latest?["version"]?.GetValue<string>() ?? "";
                var downloadUrl = latest?["downloadUrl"]?.GetValue<string>() ?? "";
                var currentVersion = AppContext.AppVersion;
                // Versions compare numerically: "1.2.10" is newer than "1.2.9", and "1.2.0" is
                // newer than "1.2" because a missing build part counts as lower. Text that Version
                // cannot parse, such as "v1.3", gives hasUpdate false.
                var hasUpdate = Version.TryParse(latestVersion, out var latestParsed)
                    && Version.TryParse(currentVersion, out var currentParsed)
                    && latestParsed > currentParsed;
                return JsonSerializer.Serialize(new
                {
                    success = true,
                    data = new
                    {
                        hasUpdate,
                        currentVersion,
                        latestVersion,
                        downloadUrl
                    }
                });
            }
            catch (Exception ex)
            {
                // Network and parsing failures are logged with the full exception; the page gets
                // only the message.
                logger.LogError(ex, "检查更新失败");
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

    }
}
