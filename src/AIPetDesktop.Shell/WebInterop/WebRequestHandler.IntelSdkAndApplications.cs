/*
 * Handles web front-end requests about the Intel SDK and about the visible, shared and captured
 * applications. Each method returns a JSON string with a success flag and either data or a
 * message. Services are resolved from the shared application service provider on each call, so no
 * state is kept between calls. Any exception is caught inside the method and returned as a
 * success=false reply rather than thrown to the caller. Uninstalling also pushes native-notify
 * messages to all windows and reports a usage event, and a successful toggle publishes an
 * enabled-change event.
 */
using AIPetDesktop.Domain.Jobs.VisibleApplication;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AIPetDesktop.Shell.WebInterop;

/// <summary>
/// Web请求类型处理器
/// </summary>
public partial class WebRequestHandler
{
        /// <summary>
        /// 取消SDK的下载
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string CancelIntelSdkInstall(string data = "")
        {
            try
            {
                // The null check covers only a missing ServiceProvider; GetRequiredService throws
                // when a service is unregistered, and the catch below turns that into the reply
                // message.
                var webDispatcher =
                    Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<IWebInterop>();
                if (webDispatcher == null) return JsonSerializer.Serialize(new { success = false, message = "内部服务异常" });

                var intelSdkManager = Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<IntelSdkManager>();
                if (intelSdkManager == null) return JsonSerializer.Serialize(new { success = false, message = "IntelSdkManager未初始化" });

                // Returns success as soon as the cancel call comes back, without reporting how far
                // the download had got.
                intelSdkManager.CancelSdkDownloading();
                
                return JsonSerializer.Serialize(new { success = true, data = "" });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 开启\关闭Intel SDK
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> ToggleIntelSdk(string data)
        {
            try
            {
                // Expects a body like {"info":{"state":true}}; invalid JSON throws and ends up in
                // the outer catch.
                var jsonData = JsonNode.Parse(data);
                // A missing path gives null, which the next check rejects, but a non-boolean value
                // such as "true" as a string makes GetValue throw instead.
                var state = jsonData?["info"]?["state"]?.GetValue<bool>();

                if (!state.HasValue) return JsonSerializer.Serialize(new { success = false, message = "无效的参数值" });

                var webDispatcher =
                    Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<IWebInterop>();
                if (webDispatcher == null) return JsonSerializer.Serialize(new { success = false, message = "内部服务异常" });

                var intelSdkManager = Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<IntelSdkManager>();
                if (intelSdkManager == null) return JsonSerializer.Serialize(new { success = false, message = "SettingInfo未初始化" });


                // 切换开启\关闭状态
                var setResult = await intelSdkManager.ToggleIntelEnabledState(state.Value);
                // 发布开启\关闭状态更改事件
                if (setResult)
                {
                    var sp = Domain.Shared.AppContext.ServiceProvider;
                    // When the provider is missing the event is skipped silently, while the reply
                    // still reports the successful switch.
                    if (sp != null)
                    {
                        var eventAggregator = sp.GetRequiredService<Prism.Events.IEventAggregator>();
                        // The event carries the requested state, so subscribers get true or false
                        // to match what the front end sent.
                        eventAggregator.GetEvent<Domain.EventBus.IntelSdkEnabledChangeEvent>().Publish(state.Value);
                    }
                }

                return JsonSerializer.Serialize(new { success = setResult, data = "" });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 卸载Intel SDK组件
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> UninstallIntelSdk(string data = "")
        {
            try
            {
                var webDispatcher =
                    Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<IWebInterop>();
                if (webDispatcher == null)
                    return JsonSerializer.Serialize(new { success = false, message = "内部服务异常" });

                var intelSdkManager =
                    Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<IntelSdkManager>();
                if (intelSdkManager == null)
                    return JsonSerializer.Serialize(new { success = false, message = "IntelSdkManager未初始化" });

                // Starts as true so the finally block reports success unless the catch below has
                // cleared it.
                var uninstallStatus = true;
                try
                {
                    await intelSdkManager.DeleteSdkAndData();

                }
                catch (Exception ex)
                {
                    // Cleared before anything else in the catch, so the usage event in finally
                    // sees false even if the notification call below throws.
                    uninstallStatus = false;

                    // 通知前端结束动画
                    var jsonRoot = new JsonObject
                    {
                        ["action"] = "intel_sdk_uninstall_error",
                        ["params"] = new JsonObject
                        {
                            ["error"] = ex.Message
                        }
                    };
                    // WindowType.All is sent as an int, so the error notice reaches every window
                    // and the front end can stop its uninstall animation.
                    webDispatcher.Notify((int)Domain.Shared.WindowType.All, "native-notify", jsonRoot.ToString());
                    // This failure reply puts the error text under data rather than message,
                    // unlike the other error replies in this class.
                    return JsonSerializer.Serialize(new { success = false, data = ex.Message });
                }
                finally
                {
                    // Runs on both paths before the catch's return completes, so each uninstall
                    // attempt is reported once with its result.
                    var reporter = Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<Infrastructure.DataReport.IDataReporter>();
                    reporter?.TrackEvent("LocalSDKUninstallResult", new Dictionary<string, object>()
                    {
                        ["is_success"] = uninstallStatus
                    });
                }

                {
                    // 通知前端结束动画
                    var jsonRoot = new JsonObject
                    {
                        ["action"] = "intel_sdk_uninstall_end",
                        ["params"] = new JsonObject()
                    };
                    // Runs only after the deletion succeeded, because the catch above returns
                    // early, so the end notice and the error notice are never both sent.
                    webDispatcher.Notify((int)Domain.Shared.WindowType.All, "native-notify", jsonRoot.ToString());
                }


                return JsonSerializer.Serialize(new { success = true, data = "" });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }



        /// <summary>
        /// 通过id获取活动窗口,仅在窗口存在时才会返回数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string GetWindowAlive(string data)
        {
            try
            {
                // Expects a body like {"data":{"windowId":3}}; a missing key hits a null-forgiving
                // access and throws, which the catch reports.
                var jsonData = JsonNode.Parse(data);
                //解析参数
                var windowId = jsonData!["data"]!["windowId"]!.GetValue<int>();

                //获取窗口
                var window = WindowManagement.WindowManager.Instance.GetActiveWindow((Domain.Shared.WindowType)windowId);

                // Succeeds even when no window is found, with isExist false; only a bad request
                // gives success=false.
                return JsonSerializer.Serialize(new { success = true, data = new { isExist = window != null } });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取当前活动的应用程序列表
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> GetActiveApplications(string data)
        {
            try
            {
                // Resolving the monitor and collecting the list run on a thread-pool thread, and
                // an exception there passes through the await to the catch below.
                return await Task.Run(async () =>
                {
                    var monitor = Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<VisibleApplicationMonitor>();

                    if (monitor == null)
                        return JsonSerializer.Serialize(new { success = false, message = "VisibleApplicationMonitor未初始化" });

                    // Whatever the monitor returns is serialized as is under data.
                    var activeApps = await monitor.GetActiveAppList();

                    return JsonSerializer.Serialize(new { success = true, data = activeApps });
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取分享窗口对象的应用信息
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetShareApplication()
        {
            try
            {
                return await Task.Run(async () =>
                {
                    var monitor = Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<VisibleApplicationMonitor>();

                    if (monitor == null)
                        return JsonSerializer.Serialize(new { success = false, message = "VisibleApplicationMonitor未初始化" });

                    var shareInfo = await monitor.GetAppShareInfo();
                    // success mirrors whether share info was found; when it is null the reply is
                    // success=false with data null and no message.
                    return JsonSerializer.Serialize(new { success = shareInfo != null, data = shareInfo });
                });

            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }
        
        /// <summary>
        /// 获取正在投屏的应用程序
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetCaptureApp()
        {
            try
            {
                // Same pattern as the two methods above: the work runs off the calling thread and
                // its failures reach the catch through the await.
                return await Task.Run(async () =>
                {
                    var monitor = Domain.Shared.AppContext.ServiceProvider?.GetRequiredService<VisibleApplicationMonitor>();
                                        
                    if (monitor == null)
                        return JsonSerializer.Serialize(new { success = false, message = "VisibleApplicationMonitor未初始化" });
                    
                    var captureApp = await monitor.GetCaptureAppShareInfo();

                    // A null capture result means no application is being captured, and is
                    // reported as success=false with data null.
                    return JsonSerializer.Serialize(new { success = captureApp != null, data = captureApp });
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }
}
