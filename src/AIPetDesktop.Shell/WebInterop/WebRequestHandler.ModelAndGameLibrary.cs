/*
 * Serves requests from the shell's web pages: changing the pet model, running the game-library
 * deployment, and game-library window, file and content operations. Each handler takes a JSON
 * string and returns a JSON string built from success, data and msg fields. Services are resolved
 * from AppContext.ServiceProvider on every call rather than held in fields. A model change may
 * fetch a live2d package, push the new model info to the Live2D host window, store it on UserState
 * and set a first-run display mode. Deployment makes sure the Intel SDK is running, then streams
 * build progress to all windows as native-notify events before replying.
 */
using AIPetDesktop.Domain.Modules.GameLibrary;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using AIPetDesktop.Domain.Modules.WebInterop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using AIPetDesktop.Domain.Modules.Live2d;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Shell.Controls.WebWindow;
using AIPetDesktop.Shell.WindowManagement;
using AIPetDesktop.Shell.Controls;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Infrastructure.Attributes;
using AIPetDesktop.Infrastructure.Extensions;
using AIPetDesktop.Infrastructure.Singleton;
using System.IO;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WebInterop
{
    /// <summary>
    /// H5接口
    /// </summary>
    public partial class WebRequestHandler
    {

        /// <summary>
        /// 处理模型更改请求
        /// </summary>
        /// <returns>string</returns>
        public async Task<string> HandleChangeModel(string data)
        {
            // Any parse error, bad value type or manager exception ends in the outer catch, which
            // returns success=false with the full exception text.
            try
            {
                var requestNode = JsonNode.Parse(data);
                var info = requestNode?["model_info"];
                // A missing model_info, or one set to JSON null, fails at once without touching
                // the model manager.
                if (info == null)
                {
                    return JsonSerializer.Serialize(new { success = false, msg = "模型信息为空" });
                }

                // desktop_l2d_info is optional; every read below is null-conditional, so absent
                // fields fall back to "" instead of throwing.
                var desktopL2DInfo = info?["desktop_l2d_info"];
                var modelDisplayType = info?["model_display_type"]?.GetValue<string>();
                var live2dModelManager = AppContext.ServiceProvider.GetRequiredService<Live2dModelManager>();
                var isSuccess = true;
                var modelPath = "";
                var msg = "";
                // Only "live2d" downloads a package. Any other display type, including null, uses
                // the detail image URL as the path, and isSuccess stays true.
                if (modelDisplayType == "live2d")
                {
                    //请求模型内容
                    var modelRes = await live2dModelManager.ChangeModel(desktopL2DInfo?["resource_package_url"]?.GetValue<string>() ?? "", desktopL2DInfo?["resource_package_md5"]?.GetValue<string>() ?? "");
                    // A false result skips the whole block below and reaches the final fallback
                    // return.
                    isSuccess = modelRes.IsSuccess;
                    modelPath = modelRes.modelPath;
                    msg = modelRes.error;
                }
                else
                {

                    //详情资源
                    modelPath = info?["detail_image_url"]?.GetValue<string>() ?? desktopL2DInfo?["detail_image_url"]?.GetValue<string>() ?? "";
                }

                if (isSuccess)
                {
                    //模型窗口位置
                    var changePosition = requestNode?["change_position"];
                    // change_position picks who learns about the new model. GetValue<string>
                    // throws if it is not a JSON string, and the outer catch handles that.
                    if (changePosition?.GetValue<string>() == "model-window")
                    {
                        var webInterop = AppContext.ServiceProvider.GetRequiredService<IWebInterop>();
                        // info is changed in place, so model_path also ends up in
                        // UserState.ModelInfo below. DeepClone is required because info still has
                        // requestNode as its parent, and a JsonNode cannot be attached to a second
                        // parent.
                        info["model_path"] = modelPath;
                        webInterop.Notify((int)WindowType.Live2D_HOST_WINDOW, "partner_event", new JsonObject
                        {
                            ["action"] = "changeUseModel",
                            ["info"] = new JsonObject
                            {
                                ["data"] = new JsonObject
                                {
                                    ["key"] = "model_info",
                                    ["value"] = info.DeepClone()
                                }
                            }
                        }.ToString());
                    }

                    // The path is never null here (a failed or missing model gives ""); made
                    // sure of before StartsWith and serialization use it.
                    modelPath ??= "";

                    // On "login-init" the info is only recorded. The display mode is also set once
                    // if it has never been set.
                    if (changePosition?.GetValue<string>() == "login-init")
                    {
                        //webview初始化完毕,先记录模型信息,初始化会状态时发送模型状态
                        info["model_path"] = modelPath;

                        // Failures while saving the display mode are swallowed, so the model
                        // change still reports success.
                        try
                        {
                            //判断是否是第一次登录
                            var settingsService = AppContext.ServiceProvider.GetRequiredService<ISettingsService>();
                            // An empty PetDisplayMode is treated as the first login. A live2d
                            // model defaults to "desktop"; anything else defaults to "suspended".
                            if (string.IsNullOrEmpty(settingsService.SettingInfo.PetDisplayMode))
                            {
                                var petDisplayMode = modelDisplayType == "live2d" ? "desktop" : "suspended";
                                // Parsing the quoted text yields a JSON string node. For example,
                                // desktop becomes the JSON value "desktop", which is the form
                                // SetSettingInfoByKey accepts.
                                var petDisplayModeNode = JsonNode.Parse($"\"{petDisplayMode}\"");
                                await settingsService.SetSettingInfoByKey("petDisplayMode", petDisplayModeNode);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    //模型信息记录到state,方便模块获取活动数据
                    if (new List<string?>()
                        {
                            "login-init",
                            "model-window"
                        }.Contains(changePosition?.ToString()))
                    {
                        // The stored text is the model_info JSON with model_path already added.
                        UserState.ModelInfo = info.ToString();
                    }
                    else if (AppContext.ProductType == ProductChannel.ai_spark)
                    {
                        var webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Web");
                        // Example: with webRoot C:\App\Assets\Web, the path
                        // C:\App\Assets\Web\models\a.json becomes \models\a.json. Paths outside
                        // webRoot, such as remote image URLs, are left untouched.
                        if (modelPath.StartsWith(webRoot))
                        {
                            modelPath = modelPath.Replace(webRoot, ""); //装机版不支持页面导航异常-去除绝对路径
                        }
                    }

                    // resp_type echoes change_position. Inside this branch isSuccess is true, so
                    // msg is always "".
                    return JsonSerializer.Serialize(new { success = true, data = new { resp_type = changePosition?.ToString(), model_path = modelPath }, msg = isSuccess ? "" : msg });
                }

                // Reached only when the live2d change failed; data is empty and msg carries the
                // manager's error text.
                return JsonSerializer.Serialize(new { success = isSuccess, data = isSuccess ? modelPath : "", msg = isSuccess ? "" : msg });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, msg = ex.ToString() });
            }
        }

        /// <summary>
        /// 处理游戏库智能部署,晋级等事件
        /// </summary>
        public async Task<string> HandleDeployAndMarkup(string data)
        {
            // Resolved before the try so the catch block can still use it to send the error
            // notification to every window.
            var webInterop = AppContext.ServiceProvider.GetRequiredService<IWebInterop>();
            if (webInterop == null)
            {
                return JsonSerializer.Serialize(new { success = false, msg = "内部服务异常" });
            }


            try
            {
                var igaController = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (igaController == null)
                {
                    return JsonSerializer.Serialize(new { success = false, msg = "IntelGameAssistantController未初始化" });
                }

                var igaLifetime = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantLifetime>();
                if (igaLifetime == null)
                {
                    return JsonSerializer.Serialize(new { success = false, msg = "IntelGameAssistantLifetime未初始化" });
                }
                logger.LogInformation("开始部署");
                // Rejects unsupported CPUs before any SDK status check or start attempt.
                if (!igaController.IsSupportedIntelUltraCPU)
                {
                    logger.LogWarning("当前计算机并非Intel-Ultra系列,部署功能不可使用");
                    return JsonSerializer.Serialize(new { success = false, msg = "该功能仅限intel AI PC机型使用" });
                }

                // The SDK status is checked in stages. The first stage can leave it in
                // IntelSdkStarting, which the second stage then waits out. Any status still not
                // Success afterwards is thrown with the text of its ErrorMessageAttribute.
                var sdkStatus = igaLifetime.CheckSdkStatus();

                if (sdkStatus is IntelSdkErrorStatus.InstalledButNotRunning)
                {
                    // Progress 0 is sent before starting the SDK, so pages show a deploying state
                    // while the start runs.
                    var start = new JsonObject { ["action"] = "deploying_markup_doing", ["params"] = new JsonObject { ["deploy_progress"] = 0 } };
                    webInterop.Notify((int)WindowType.All, "native-notify", start.ToString());
                    await igaLifetime.Start();
                    sdkStatus = igaLifetime.CheckSdkStatus();
                }
                if (sdkStatus is IntelSdkErrorStatus.IntelSdkStarting)
                {
                    // With no start task to wait on, the status is simply read again.
                    if (igaLifetime.StartTsk != null)
                        await igaLifetime.StartTsk;
                    sdkStatus = igaLifetime.CheckSdkStatus();
                }

                // This throw lands in the catch below, which turns it into a
                // deploying_markup_error notification and a failure reply.
                if (sdkStatus is not IntelSdkErrorStatus.Success)
                    throw new Exception(sdkStatus.GetCustomAttribute<ErrorMessageAttribute>()!.Message);

                var jsonNode = JsonNode.Parse(data);

                // event_list must be a JSON array of integers. If it is missing, the "" fallback
                // becomes a JSON string, which cannot deserialize into a list, so the request
                // fails through the catch.
                var eventList = JsonSerializer.Deserialize<List<long>?>(jsonNode?["info"]?["event_list"] ?? "");

                // A missing need_share defaults to false.
                var needShare = JsonSerializer.Deserialize<bool>(jsonNode?["info"]?["need_share"] ?? false);
                var progressRange = igaController.Build(eventList, needShare);

                // The reply is held back until every progress value has been sent, so callers get
                // their result only after deploying_markup_end.
                await foreach (var progress in progressRange)
                {
                    var jsonObject = new JsonObject
                    {
                        ["action"] = "deploying_markup_doing",
                        ["params"] = new JsonObject { ["deploy_progress"] = progress }
                    };
                    webInterop.Notify((int)WindowType.All, "native-notify", jsonObject.ToString());
                }

                var end = new JsonObject { ["action"] = "deploying_markup_end", ["params"] = new JsonObject { } };
                webInterop.Notify((int)WindowType.All, "native-notify", end.ToString());

            }
            catch (Exception ex)
            {
                // The same ex.Message goes both to every window and into the returned result.
                var error = new JsonObject { ["action"] = "deploying_markup_error", ["params"] = new JsonObject { ["error"] = ex.Message } };
                webInterop.Notify((int)WindowType.All, "native-notify", error.ToString());
                logger.LogError(ex, "部署过程发生异常");
                return JsonSerializer.Serialize(new { success = false, msg = ex.Message });
            }

            return JsonSerializer.Serialize(new { success = true, data = "" });
        }

        /// <summary>
        /// 处理游戏库相关事件
        /// </summary>
        public async Task<string> HandleGameLibraryAsync(string data)
        {
            try
            {
                var jsonNode = JsonNode.Parse(data);
                // function selects the operation; an unknown or missing value reaches the default
                // case.
                var function = jsonNode?["info"]?["function"]?.GetValue<string>();

                var gameLibraryExport = AppContext.ServiceProvider?.GetRequiredService<GameLibraryExport>();

                if (gameLibraryExport == null)
                {
                    return JsonSerializer.Serialize(new { success = false, msg = "file system init error" });
                }

                switch (function)
                {
                    case "registerDropTarget":
                        {
                            //启动web-drag registerDropTarget

                            var windowType = (WindowType?)jsonNode?["info"]?["params"]?["windowId"]?.GetValue<int>();
                            // windowId is read as an integer and cast to WindowType, so a missing
                            // id gives null.
                            if (windowType == null)
                            {
                                return JsonSerializer.Serialize(new { success = false, data = "找不到指定窗口" });
                            }

                            // Only a currently active window that is a WebWindowBase can be
                            // registered as a drop target.
                            if (WindowManager.Instance.GetActiveWindow(windowType.Value) is not WebWindowBase window)
                            {
                                return JsonSerializer.Serialize(new { success = false, data = "找不到指定窗口" });
                            }

                            WebWindowDropManager.Instance.RegisterDropWindow(window);
                            return JsonSerializer.Serialize(new { success = true });
                        }
                    case "unregisterDropTarget":
                        {
                            //退出web-drag unregisterDropTarget
                            var windowType = (WindowType?)jsonNode?["info"]?["params"]?["windowId"]?.GetValue<int>();
                            if (windowType == null)
                            {
                                return JsonSerializer.Serialize(new { success = false, data = "找不到指定窗口" });
                            }

                            // Same lookup rules as registration; an unknown or inactive window
                            // gives the same failure text.
                            if (WindowManager.Instance.GetActiveWindow(windowType.Value) is not WebWindowBase window)
                            {
                                return JsonSerializer.Serialize(new { success = false, data = "找不到指定窗口" });
                            }

                            WebWindowDropManager.Instance.UnregisterDropWindow(window);
                            return JsonSerializer.Serialize(new { success = true });
                        }
                    case "openFileChooseDialog":
                        {
                            //打开资源管理器选择文件uri参数
                            return await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                // The file dialog runs on the WPF UI thread through the
                                // dispatcher. filePath is typed object, so it is serialized by its
                                // runtime type.
                                object? filePath = gameLibraryExport.OpenChooseFile();

                                return JsonSerializer.Serialize(new { success = true, data = filePath });
                            });
                        }
                    default:
                        {
                            // These failure replies put the error text in data, not msg.
                            return JsonSerializer.Serialize(new { success = false, data = "Unsupported operations" });
                        }
                }

            }
            catch (Exception ex)
            {

                // Exceptions, including a windowId that is not an integer, are reported in data
                // with an "Error :" prefix.
                return JsonSerializer.Serialize(new { success = false, data = "Error :" + ex.Message });
            }
        }

        /// <summary>
        /// 处理游戏库内容请求
        /// </summary>
        public async Task<string> HandlerGameLibraryByContentAsync(string data)
        {
            try
            {
                var jsonNode = JsonNode.Parse(data);
                // item selects the operation; an unknown or missing value reaches the default
                // case.
                var item = jsonNode?["info"]?["item"]?.GetValue<string>();
                switch (item)
                {
                    case "removing":
                        {
                            // id must be a JSON array of integers. A missing id falls back to "",
                            // which fails to deserialize and reaches the catch.
                            var gameIds = JsonSerializer.Deserialize<List<int>>(jsonNode?["info"]?["params"]?["id"] ?? "");

                            // "removing" only looks up the first game's front-end data and deletes
                            // nothing. An empty array passes 0 as the id.
                            var gameInfo = await GameLibrayContent.GetGameFrontDataById(gameIds.FirstOrDefault());
                            return JsonSerializer.Serialize(new { success = true, data = gameInfo });
                        }

                    case "remove":
                        {
                            var gameIds = JsonSerializer.Deserialize<List<int>>(jsonNode?["info"]?["params"]?["id"] ?? "");
                            // "remove" passes the whole id list, and its boolean result becomes
                            // success.
                            var isSuccess = await GameLibrayContent.RemoveByIdAsync(gameIds);
                            return JsonSerializer.Serialize(new { success = isSuccess });
                        }


                    default:
                        {
                            // Unlike HandleGameLibraryAsync, this handler reports errors in msg.
                            return JsonSerializer.Serialize(new { success = false, msg = "Unsupported operations" });
                        }
                }


            }
            catch (Exception ex)
            {
                // Only the message is returned here, without the stack trace that
                // HandleChangeModel includes.
                return JsonSerializer.Serialize(new { success = false, msg = ex.Message });
            }
        }
    }
}
