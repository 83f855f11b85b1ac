/*
 * Bridges requests from the web page to native services. Each public method takes a JSON string,
 * resolves what it needs from AppContext.ServiceProvider, and returns a serialized object whose
 * flag tells success and whose data carries a message or payload. The game data package install,
 * uninstall and cancel calls check the Intel Ultra CPU and info.gameStorageName before passing the
 * name to IntelGameAssistantController. Markup sharing and Intel SDK installation also push
 * progress, end and error events to all windows through IWebInterop.Notify on the native-notify
 * channel. The notification calls forward to the shared static NotificationManager.Instance.
 */
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Infrastructure.Attributes;
using AIPetDesktop.Infrastructure.Extensions;
using AIPetDesktop.Infrastructure.DataReport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WebInterop
{
    public partial class WebRequestHandler
    {

        /// <summary>
        /// 将游戏增加下载
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string IntelGameDataPackageInstall(string data)
        {
            // Exceptions from service resolution, parsing or the controller are caught below and
            // returned as flag false with the exception message.
            try
            {
                // GetRequiredService throws when the service is not registered, and that exception
                // goes to the catch. The null check fires only when ServiceProvider itself is
                // null, because the ?. short-circuits to null.
                var intelGameAssistantController = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (intelGameAssistantController == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantController未初始化" });
                }
                // The lifetime service must resolve before any work starts; if it cannot be
                // obtained, the request fails before the CPU check.
                var intelGameAssistantLifetime = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantLifetime>();
                if (intelGameAssistantLifetime == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantLifetime未初始化" });
                }
                logger.LogInformation("开始部署");
                // The CPU check runs before the payload is read, so an unsupported machine gets
                // this reply even for a malformed request.
                if (!intelGameAssistantController.IsSupportedIntelUltraCPU)
                {
                    logger.LogWarning("当前计算机并非Intel-Ultra系列,部署功能不可使用");
                    return JsonSerializer.Serialize(new { flag = false, data = "该功能仅限intel AI PC机型使用" });
                }
                // The expected shape is {"info":{"gameStorageName":"..."}}. Invalid JSON makes
                // Parse throw into the catch. A missing info or key gives null through the ?.
                // chain and is reported as a parameter error. A non-string value such as 42
                // becomes the text "42" through ToString and passes the check.
                JsonNode? jsonNode = JsonNode.Parse(data);
                string? gameStorageName = jsonNode?["info"]?["gameStorageName"]?.ToString();
                if (string.IsNullOrEmpty(gameStorageName))
                {
                    logger.LogError("IntelGameDataPackageInstall Error: 参数错误");
                    return JsonSerializer.Serialize(new { flag = false, data = "参数错误" });
                }
                // The controller's flag/data pair is relayed unchanged, so the page sees the
                // controller's own result and message.
                var res = intelGameAssistantController.AddDownloadGameList(gameStorageName);
                return JsonSerializer.Serialize(new { flag = res.flag, data = res.data });
            }
            catch (Exception ex)
            {
                // The exception message goes back to the page as data, so the caller gets the raw
                // error text.
                logger.LogError(ex, "安装数据包失败");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 将游戏增加卸载
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string IntelGameDataPackageUninstall(string data)
        {
            // Same resolution, CPU gate and payload rules as the install path; only the controller
            // call at the end differs.
            try
            {
                var intelGameAssistantController = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (intelGameAssistantController == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantController未初始化" });
                }
                var intelGameAssistantLifetime = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantLifetime>();
                if (intelGameAssistantLifetime == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantLifetime未初始化" });
                }
                logger.LogInformation("开始部署");
                if (!intelGameAssistantController.IsSupportedIntelUltraCPU)
                {
                    logger.LogWarning("当前计算机并非Intel-Ultra系列,部署功能不可使用");
                    return JsonSerializer.Serialize(new { flag = false, data = "该功能仅限intel AI PC机型使用" });
                }
                JsonNode? jsonNode = JsonNode.Parse(data);
                string? gameStorageName = jsonNode?["info"]?["gameStorageName"]?.ToString();
                if (string.IsNullOrEmpty(gameStorageName))
                {
                    logger.LogError("IntelGameDataPackageUninstall Error: 参数错误");
                    return JsonSerializer.Serialize(new { flag = false, data = "参数错误" });
                }
                // The validated name goes to the controller's uninstall list, and its flag/data
                // result is relayed as is.
                var res = intelGameAssistantController.AddUninstallGameList(gameStorageName);
                return JsonSerializer.Serialize(new { flag = res.flag, data = res.data });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "卸载数据包失败");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 取消游戏增加下载
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string IntelGameDataPackageCancelInstall(string data)
        {
            // Same resolution, CPU gate and payload rules as the install path; only the controller
            // call at the end differs.
            try
            {
                var intelGameAssistantController = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (intelGameAssistantController == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantController未初始化" });
                }

                var intelGameAssistantLifetime = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantLifetime>();
                if (intelGameAssistantLifetime == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantLifetime未初始化" });
                }

                logger.LogInformation("开始部署");
                if (!intelGameAssistantController.IsSupportedIntelUltraCPU)
                {
                    logger.LogWarning("当前计算机并非Intel-Ultra系列,部署功能不可使用");
                    return JsonSerializer.Serialize(new { flag = false, data = "该功能仅限intel AI PC机型使用" });
                }
                JsonNode? jsonNode = JsonNode.Parse(data);
                string? gameStorageName = jsonNode?["info"]?["gameStorageName"]?.ToString();
                if (string.IsNullOrEmpty(gameStorageName))
                {
                    logger.LogError("IntelGameDataPackageCancelInstall Error: 参数错误");
                    return JsonSerializer.Serialize(new { flag = false, data = "参数错误" });
                }
                // The controller's cancel operation gets the same validated name, and its
                // flag/data result is relayed unchanged.
                var res = intelGameAssistantController.CancelDownloadGameList(gameStorageName);
                return JsonSerializer.Serialize(new { flag = res.flag, data = res.data });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "取消下载安装数据包失败");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 分享游戏数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> ShareGameMarkup(string data)
        {
            // Resolved before the try so the catch below can still send a share_markup_error event
            // to the page.
            var webDispatcher = AppContext.ServiceProvider.GetRequiredService<IWebInterop>();
            if (webDispatcher == null)
            {
                return JsonSerializer.Serialize(new { flag = false, data = "内部服务异常" });
            }
            try
            {
                var intelGameAssistantController = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (intelGameAssistantController == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantController未初始化" });
                }

                var intelGameAssistantLifetime = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantLifetime>();
                if (intelGameAssistantLifetime == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelGameAssistantLifetime未初始化" });
                }

                // No start-of-work log precedes this gate, unlike the package methods; the reply
                // text is the same.
                if (!intelGameAssistantController.IsSupportedIntelUltraCPU)
                {
                    logger.LogWarning("当前计算机并非Intel-Ultra系列,分享功能不可使用");
                    return JsonSerializer.Serialize(new { flag = false, data = "该功能仅限intel AI PC机型使用" });
                }
                JsonNode? jsonNode = JsonNode.Parse(data);
                // event_list must be a JSON array of integers; for example, [3,7] gives a list
                // holding 3 and 7. A missing key falls back to an empty JsonArray, which gives an
                // empty list and the "select a scene" reply. Non-numeric entries throw into the
                // catch.
                List<long>? sceneList = JsonSerializer.Deserialize<List<long>>(jsonNode?["info"]?["event_list"] ?? new JsonArray());
                if (sceneList == null || sceneList.Count == 0)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "请选择分享场景" });
                }
                // SDK readiness is handled in stages. A missing runtime path triggers a full
                // Start, and an app-id init failure waits for any start task already running. Any
                // status still not Ready aborts the share.
                var sdkStatus = intelGameAssistantLifetime.CheckSdkStatus();
                if (sdkStatus == IntelSdkErrorStatus.NotRuntimePath)
                {
                    // Progress 0 is pushed before Start is awaited, so the page shows the share as
                    // begun while the SDK comes up.
                    JsonObject notifyObj = new JsonObject()
                    {
                        ["action"] = "share_markup_doing",
                        ["params"] = new JsonObject()
                        {
                            ["share_progress"] = 0
                        }
                    };
                    webDispatcher.Notify((int)WindowType.All, "native-notify", notifyObj.ToString());
                    await intelGameAssistantLifetime.Start();
                    sdkStatus = intelGameAssistantLifetime.CheckSdkStatus();
                }
                // This also sees the status re-read after the Start above, so a Start that ends in
                // an app-id failure still gets the wait on StartTsk.
                if (sdkStatus == IntelSdkErrorStatus.InitAppidFail)
                {
                    if (intelGameAssistantLifetime.StartTsk != null)
                    {
                        await intelGameAssistantLifetime.StartTsk;
                    }
                    sdkStatus = intelGameAssistantLifetime.CheckSdkStatus();
                }
                if (sdkStatus != IntelSdkErrorStatus.Ready)
                {
                    // The message comes from the ErrorMessageAttribute on the enum value. The
                    // catch turns it into a share_markup_error event and a flag false reply.
                    throw new Exception(sdkStatus.GetCustomAttribute<ErrorMessageAttribute>().Message);
                }
                // ShareMarkupToCloud yields progress values asynchronously. Each value is
                // forwarded to every window as it arrives, so the page updates during the upload,
                // not only at the end.
                var shareProgress = intelGameAssistantController.ShareMarkupToCloud(sceneList);
                await foreach (var progress in shareProgress)
                {
                    JsonObject notifyObj = new JsonObject()
                    {
                        ["action"] = "share_markup_doing",
                        ["params"] = new JsonObject()
                        {
                            ["share_progress"] = progress
                        }
                    };
                    webDispatcher.Notify((int)WindowType.All, "native-notify", notifyObj.ToString());
                }
                // Sent only after the progress stream finishes without throwing, so the page
                // receives it only together with a flag true reply.
                JsonObject shareEndNotify = new JsonObject()
                {
                    ["action"] = "share_markup_end",
                    ["params"] = new JsonObject() { }
                };
                webDispatcher.Notify((int)WindowType.All, "native-notify", shareEndNotify.ToString());

                return JsonSerializer.Serialize(new { flag = true, data = "" });
            }
            catch (Exception ex)
            {
                // Any failure, including a non-Ready SDK or an error in the progress stream, is
                // both pushed as an event and returned, so listeners and the caller both learn of
                // it.
                JsonObject notifyObj = new JsonObject()
                {
                    ["action"] = "share_markup_error",
                    ["params"] = new JsonObject()
                    {
                        ["error"] = ex.Message
                    }
                };
                webDispatcher.Notify((int)WindowType.All, "native-notify", notifyObj.ToString());
                logger.LogError(ex, "分享过程发生异常");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 产生系统通知
        /// </summary>
        /// <param name="data">包含通知数据的JSON字符串</param>
        /// <returns>操作结果</returns>
        public async Task<string> ProduceNotification(string data)
        {
            
            // Malformed JSON makes Parse throw into the catch.
            try
            {
                // 解析传入的数据
                JsonNode notificationData = JsonNode.Parse(data)?["data"]?["notification"];
                // Parse returns null for the literal JSON null. The ?. chain gives null when data
                // or notification is absent. Both cases end in this empty-data reply.
                if (notificationData == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "通知数据为空" });
                }

                // 使用静态实例加入通知队列
                await Domain.Modules.NotificationManager.Instance.ProduceNotificationAsync(notificationData, "unknown");

                // Success here means the manager accepted the item without throwing; the reply
                // text says it was put in the production queue.
                return JsonSerializer.Serialize(new { flag = true, data = "通知已加入生产队列" });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ProduceNotification failed");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 通知窗口就绪
        /// </summary>
        /// <param name="data">无参数</param>
        /// <returns>操作结果</returns>
        public async Task<string> OnNotificationWindowReady(string data = "")
        {
            
            // The data argument is not read; the call only forwards the ready signal to the shared
            // NotificationManager and reports whether it threw.
            try
            {
                // 使用静态实例通知窗口就绪
                await Domain.Modules.NotificationManager.Instance.OnNotificationWindowReady();

                return JsonSerializer.Serialize(new { flag = true, data = "窗口就绪状态已更新" });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OnNotificationWindowReady failed");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }
        /// <summary>
        /// 标记通知处理完成
        /// </summary>
        /// <param name="data">包含通知ID的JSON字符串</param>
        /// <returns>操作结果</returns>
        public string OnNotificationProcessed(string data)
        {
            
            // The expected shape is {"data":{"notificationId":"..."}}.
            try
            {
                // 解析传入的数据
                var notificationId = JsonNode.Parse(data)?["data"]?["notificationId"]?.GetValue<string>();
                // GetValue<string> throws when notificationId is a JSON number or another
                // non-string, which leads to the catch. An absent key or an empty string gets the
                // "ID is empty" reply.
                if (string.IsNullOrEmpty(notificationId))
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "通知ID为空" });
                }

                // 使用静态实例标记处理完成
                Domain.Modules.NotificationManager.Instance.OnNotificationProcessed(notificationId);

                // The ID is passed to the manager without further checks here, so whether an
                // unknown ID matters is up to the manager.
                return JsonSerializer.Serialize(new { flag = true, data = "通知已标记为完成" });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OnNotificationProcessed failed");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 通知窗口已关闭
        /// </summary>
        /// <param name="data">无参数</param>
        /// <returns>操作结果</returns>
        public async Task<string> OnNotificationWindowClosed(string data = "")
        {            
            // The counterpart of OnNotificationWindowReady: the data argument is ignored, and only
            // the closed signal is forwarded to the shared manager.
            try
            {
                // 使用静态实例处理窗口关闭通知
                await Domain.Modules.NotificationManager.Instance.OnNotificationWindowClosed();

                return JsonSerializer.Serialize(new { flag = true, data = "窗口关闭状态已处理" });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "OnNotificationWindowClosed failed");
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        /// <summary>
        /// 获取通知队列状态（用于调试）
        /// </summary>
        /// <param name="data">无参数</param>
        /// <returns>队列状态信息</returns>
        public string GetNotificationQueueStatus(string data = "")
        {
            // The data argument is not read; the method only reads the current state from the
            // shared manager.
            try
            {
                // 使用静态实例获取队列状态
                var status = Domain.Modules.NotificationManager.Instance.GetQueueStatus();

                // The status object is serialized as is into data, so its public properties decide
                // what the page sees.
                return JsonSerializer.Serialize(new { flag = true, data = status });
            }
            catch (Exception ex)
            {
                // Unlike the other handlers here, this failure path writes no log entry; it only
                // returns the message.
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }

        #region Intel SDK 相关方法
        /// <summary>
        /// Asks IntelSdkManager for the SDK state and returns part of it to the page. Resolution or
        /// check failures come back as flag false with the exception message.
        /// </summary>
        public async Task<string> GetIntelSdkState(string data = "")
        {
            try
            {
                var webDispatcher = AppContext.ServiceProvider?.GetRequiredService<IWebInterop>();
                if (webDispatcher == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "内部服务异常" });
                }
                var manager = AppContext.ServiceProvider?.GetRequiredService<IntelSdkManager>();
                if (manager == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelSdkManager未初始化" });
                }

                // The token comes from a new source that nothing in this method cancels, so the
                // check is never cut short from here.
                var cts = new CancellationTokenSource();

                var (sdkStatus, sdkDirectorySize, downloadVersion, installFinished) = await manager.CheckSdkStatus(cts.Token);
                // Only sdkStatus, downloadVersion and installFinished are returned. The anonymous
                // object takes its JSON keys from these variable names, so renaming a variable
                // changes a key the page reads.
                return JsonSerializer.Serialize(new
                {
                    flag = true,
                    data = new
                    {
                        sdkStatus,
                        downloadVersion,
                        installFinished
                    }
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }
        #endregion

        /// <summary>
        /// Downloads the Intel SDK, pushes throttled progress, then an end or error event to all
        /// windows, and tracks one LocalSDKDownloadResult event for the attempt.
        /// </summary>
        public async Task<string> InstallIntelSdk(string data = "")
        {
            try
            {
                var webDispatcher = AppContext.ServiceProvider?.GetRequiredService<IWebInterop>();
                if (webDispatcher == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "内部服务异常" });
                }
                var manager = AppContext.ServiceProvider?.GetRequiredService<IntelSdkManager>();
                if (manager == null)
                {
                    return JsonSerializer.Serialize(new { flag = false, data = "IntelSdkManager未初始化" });
                }

                // Read by the finally below to report the outcome; it starts true and is cleared
                // only in the inner catch.
                bool downloadStatus = true;
                try
                {
                    var last = DateTime.MinValue;
                    // Called inside the inner try, so an exception here counts as a failed
                    // download: it sends intel_sdk_install_error and reports is_success false.
                    IntelGameAssistantDbRepository.Init();
                    await manager.DownloadSdk(progress =>
                    {
                        var now = DateTime.Now;
                        // Throttles progress events to at most one per 100 ms. Because last starts
                        // at DateTime.MinValue, the first callback always sends. For example,
                        // callbacks at 0, 50 and 120 ms send at 0 and 120, and the one at 50 is
                        // dropped.
                        if (now - last > TimeSpan.FromMilliseconds(100))
                        {
                            JsonObject notifyObj = new JsonObject()
                            {
                                ["action"] = "intel_sdk_install",
                                ["params"] = new JsonObject()
                                {
                                    ["progress"] = progress
                                }
                            };
                            webDispatcher.Notify((int)WindowType.All, "native-notify", notifyObj.ToString());
                            last = now;
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Cleared before the return below, because the finally runs after that return
                    // and must see the failure.
                    downloadStatus = false;
                    JsonObject notifyObj = new JsonObject()
                    {
                        ["action"] = "intel_sdk_install_error",
                        ["params"] = new JsonObject()
                        {
                            ["error"] = ex.Message
                        }
                    };
                    webDispatcher.Notify((int)WindowType.All, "native-notify", notifyObj.ToString());
                    return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
                }
                finally
                {
                    // Runs both after a successful download and on the early return from the
                    // catch, so the outcome is tracked either way. If ServiceProvider is null,
                    // dataReporter is null and tracking is skipped.
                    var dataReporter = AppContext.ServiceProvider?.GetRequiredService<IDataReporter>();
                    dataReporter?.TrackEvent("LocalSDKDownloadResult", new Dictionary<string, object>()
                    {
                        ["is_success"] = downloadStatus
                    }, null);
                }
                // The throttle can drop the last progress callbacks, so this end event is the
                // page's reliable signal that the download finished.
                JsonObject installEndNotify = new JsonObject()
                {
                    ["action"] = "intel_sdk_install_end",
                    ["params"] = new JsonObject() { }
                };
                webDispatcher.Notify((int)WindowType.All, "native-notify", installEndNotify.ToString());
                
                return JsonSerializer.Serialize(new { flag = true, data = "" });
            }
            catch (Exception ex)
            {
                // Reached when service resolution, the finally block or the end notification
                // throws. Unlike the download failure path, no error event is pushed to the page
                // here.
                return JsonSerializer.Serialize(new { flag = false, data = ex.Message });
            }
        }
    }
}
