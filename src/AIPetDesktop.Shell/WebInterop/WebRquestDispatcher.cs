/*
 * Receives method calls from web pages and sends native messages back to them. MethodCall maps
 * each method name to a WebRequestHandler call and returns its JSON reply; when the name is
 * unknown or the handler returns an empty string, it returns a failure Result instead. Notify and
 * the setting-change subscription both build a MessagePayload and hand it to Broadcast. Broadcast
 * first acts on login and log messages aimed at the chat or all target, then serializes the
 * payload, posts it to the chosen web windows on the UI thread, and in the partner channel also
 * relays it over IPC. CallWebMethod instead runs script in one named window and returns its
 * result.
 */
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.EventBus;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure;
using AIPetDesktop.Shell.Controls.WebWindow;
using AIPetDesktop.Shell.WindowManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WebInterop
{
    /// <summary>
    /// WebRquest分发器
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class WebRquestDispatcher : IWebInterop
    {
        /// <summary>
        /// Does the work for every request that MethodCall dispatches; set once in the constructor.
        /// </summary>
        private WebRequestHandler handler;
        private ILogger<WebRquestDispatcher> logger;
        /// <summary>
        /// Broadcast uses it to publish LogInEvent. The setting subscription uses the aggregator
        /// from AppContext.ServiceProvider instead.
        /// </summary>
        private IEventAggregator eventAggregator;
        public WebRquestDispatcher(ILogger<WebRquestDispatcher> logger, 
            WebRequestHandler handler, 
            IEventAggregator eventAggregator)
        {
            this.logger = logger;
            this.handler = handler;
            this.eventAggregator = eventAggregator;
            // Each instance subscribes its own OnSettingChanged handler when it is constructed.
            RegisterEvent();
        }

        private void RegisterEvent()
        {
            // Takes the aggregator from AppContext.ServiceProvider rather than the injected field.
            // When that provider or service is null, nothing is subscribed and setting changes are
            // not forwarded to pages.
            var service = AppContext.ServiceProvider?.GetService<IEventAggregator>();
            if (service == null)
                return;

            //订阅配置修改事件
            service.GetEvent<SettingChanedEvent>().Subscribe(OnSettingChanged);
        }

        /// <summary>
        /// Turns each SettingChanedEvent entry into a setting_change_event payload that every open
        /// web window receives.
        /// </summary>
        private void OnSettingChanged(TaggedKeyValueEntry data)
        {
            // A null key or value is sent as an empty string. Timestamp is whole seconds since the
            // Unix epoch.
            var messagePayload = new MessagePayload
            {
                Type = "setting_change_event",
                Data = new Dictionary<string, object>
                {
                    ["action"] = "settingChange",
                    ["info"] = new Dictionary<string, object>
                    {
                        ["key"] = data.Key ?? "",
                        ["value"] = data.Value ?? ""
                    }
                },
                Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds()
            };
            // A broadcast to All also reaches the partner host page when the product channel is
            // BridaZa.
            Broadcast((int)WindowType.All, messagePayload);
        }
        /// <summary>
        /// WEB方法调用处理
        /// </summary>
        /// <returns></returns>
        public async Task<string> MethodCall(string method, string data)
        {
            // rtn stays empty for an unlisted method name. The check after the switch turns that
            // into a failure reply, and a handler that itself returns null or an empty string gets
            // the same reply and warning.
            string rtn = string.Empty;
            // Names are matched exactly and case-sensitively, so "GoogleLogin" and "googleLogin"
            // are different methods.
            switch (method)
            {
                case "setUserToken":
                    rtn = handler.SetUserToken(data);
                    break;
                case "getUserInfo":
                    rtn = handler.getUserInfo(data);
                    break;
                case "game-process-function":
                    rtn = await handler.processingGameLibraryRequest(data);
                    break;
                case "game-library-function":
                    rtn = await handler.HandlerGameLibraryByContentAsync(data);
                    break;
                case "file-choose-function":
                    rtn = await handler.HandleGameLibraryAsync(data);
                    break;

                case "switchToSuspendedBallModel":
                    rtn = await handler.SwitchToSuspendedBallModel(data);
                    break;
                case "switchToPetDesktopModel":
                    rtn = await handler.SwitchToPetDesktopModel(data);
                    break;
                case "getCurrentMode":
                    rtn = handler.GetCurrentMode(data);
                    break;
                case "getWindowState":
                    rtn = handler.GetPetWindowState();
                    break;
                case "hidePetDesktopWindow":
                    rtn = handler.HidePetDesktopWindow();
                    break;
                case "showPetDesktopWindow":
                    rtn = handler.ShowPetDesktopWindow();
                    break;
                case "updateUserInfo":
                    rtn = await handler.updateUserInfo();
                    break;
                case "getSystemInfo":
                    rtn = handler.GetSystemInfo();
                    break;
                case "openWindow":
                    // OpenWindow creates and shows WPF windows, so it runs through the dispatcher.
                    // With the async lambda, Invoke returns the lambda's Task, and awaiting that
                    // Task waits until OpenWindow has set rtn.
                    await Application.Current.Dispatcher.Invoke(async () =>
                    {
                        rtn = await handler.OpenWindow(data);
                    });
                    break;
                case "closeWindow":
                    // CloseWindow is synchronous, so the lambda sets rtn while the dispatcher
                    // operation runs. Awaiting the operation is enough for rtn to be set before
                    // the check after the switch.
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        rtn = handler.CloseWindow(data);
                    });
                    break;
                case "getScreenInfo":
                    rtn = handler.GetScreenInfo(data);
                    break;
                case "getCurrentWindowBounds":
                    rtn = handler.GetCurrentWindowBounds(data);
                    break;
                case "changeModel":
                    rtn = await handler.HandleChangeModel(data);
                    break;
                case "getWindowMaximizedState":
                    rtn = handler.GetWindowMaximizedState(data);
                    break;
                case "minimizeWindow":
                    rtn = handler.MinimizeWindow(data);
                    break;
                case "maximizeWindow":
                    rtn = handler.MaximizeWindow(data);
                    break;
                case "openUrl":
                    rtn = handler.OpenUrl(data);
                    break;
                case "getGlobalData":
                    rtn = handler.getGlobalData(data);
                    break;
                case "getCommonHeader":
                    rtn = handler.GetCommonHeader();
                    break;
                case "getAppState":
                    rtn = handler.GetAppState();
                    break;
                case "secureSave":
                    rtn = handler.SecureSave(data);
                    break;
                case "secureLoad":
                    rtn = handler.SecureLoad(data);
                    break;
                case "secureDelete":
                    rtn = handler.SecureDelete(data);
                    break;
                case "isWindowOpen":
                    rtn = handler.IsWindowOpen(data);
                    break;
                case "getSettingInfo":
                    rtn = handler.GetSettingInfo(data);
                    break;
                case "setSettingInfo":
                    rtn = await handler.SetSettingInfoByKey(data);
                    break;
                case "getSettingInfoByKey":
                    rtn = handler.GetSettingInfoByKey(data);
                    break;
                case "switchAccount":
                    // Passes an empty string instead of the request data.
                    rtn = await handler.switchAccount("");
                    break;
                case "setChatInfo":
                    rtn = handler.SetChatInfo(data);
                    break;
                case "setStatusInfo":
                    rtn = handler.SetStatusInfo(data);
                    break;
                case "getStatusInfo":
                    rtn = handler.GetStatusInfo(data);
                    break;
                case "system_message":
                    rtn = await handler.HandleOnlineDevicesMessage(data);
                    break;
                case "setWindowSize":
                    rtn = handler.SetWindowSize(data);
                    break;
                case "getChatInfo":
                    rtn = handler.GetChatInfo(data);
                    break;
                case "getLastScreenshotInfo":
                    rtn = handler.GetLastScreenshotInfo(data);
                    break;
                case "checkUpdate":
                    rtn = await handler.CheckUpdate(data);
                    break;
                case "qqLogin":
                    rtn = await handler.OpenQQLogin();
                    break;
                case "GoogleLogin":
                    rtn = handler.OpenGoogleLogin();
                    break;
                case "openDevTools":
                    rtn = await handler.OpenDevTools();
                    break;
                case "inputFocusChange":
                    rtn = handler.OnInputFocusChanged(data);
                    break;
                case "updateMainWindowHitTest":
                    rtn = handler.UpdateMainWindowHitTest(data);
                    break;
                case "dataReport":
                    rtn = handler.DataReport(data);
                    break;
                case "getProcessList":
                    rtn = await handler.GetProcessList(data);
                    break;
                case "toggleProcess":
                    rtn = await handler.ToggleProcess(data);
                    break;
                case "toggleAllProcesses":
                    rtn = await handler.ToggleAllProcesses(data);
                    break;
                case "getGameMarkupList":
                    rtn = await handler.GetSceneList(data);
                    break;
                case "getGameList":
                    rtn = await handler.GetMarkupedGames();
                    break;
                case "getGameMarkupDetail":
                    rtn = await handler.GetGameMarkupDetail(data);
                    break;
                case "readyRecordLocationAdvice":
                    rtn = handler.ReadyRecordLocationAdvice();
                    break;
                case "cancelMarkup":
                    rtn = await handler.CancelMarkup();
                    break;
                case "confirmMarkup":
                    // confirmMarkup and markup share one handler. The second argument is true for
                    // a confirmation and null for a plain markup.
                    rtn = await handler.StartRecordTheLocationAdvise(data, true);
                    break;
                case "markup":
                    rtn = await handler.StartRecordTheLocationAdvise(data, null);
                    break;
                case "backToDraftMarkup":
                    rtn = await handler.BackToDraftMarkup(data);
                    break;
                case "deleteGameMarkup":
                    rtn = await handler.DeleteGameMarkup(data);
                    break;
                case "saveGameMarkupInfo":
                    rtn = await handler.SaveGameMarkupInfo(data);
                    break;
                case "shareGameMarkup":
                    rtn = await handler.ShareGameMarkup(data);
                    break;
                case "deployGameMarkup":
                    rtn = await handler.HandleDeployAndMarkup(data);
                    break;
                case "getIntelGameDataPackageList":
                    rtn = await handler.GetIntelGameDataPackageList();
                    break;
                case "intelGameDataPackageInstall":
                    rtn = handler.IntelGameDataPackageInstall(data);
                    break;
                case "intelGameDataPackageUninstall":
                    rtn = handler.IntelGameDataPackageUninstall(data);
                    break;
                case "intelGameDataPackageCancelInstall":
                    rtn = handler.IntelGameDataPackageCancelInstall(data);
                    break;
                case "produceNotification":
                    rtn = await handler.ProduceNotification(data);
                    break;
                case "onNotificationWindowReady":
                    rtn = await handler.OnNotificationWindowReady(data);
                    break;
                case "onNotificationProcessed":
                    rtn = handler.OnNotificationProcessed(data);
                    break;
                case "onNotificationWindowClosed":
                    rtn = await handler.OnNotificationWindowClosed(data);
                    break;
                case "getNotificationQueueStatus":
                    rtn = handler.GetNotificationQueueStatus(data);
                    break;
                case "getIntelSdkState":
                    rtn = await handler.GetIntelSdkState(data);
                    break;
                case "installIntelSdk":
                    rtn = await handler.InstallIntelSdk(data);
                    break;
                case "cancelIntelSdkInstall":
                    rtn = handler.CancelIntelSdkInstall(data);
                    break;
                case "toggleIntelSdk":
                    rtn = await handler.ToggleIntelSdk(data);
                    break;
                case "uninstallIntelSdk":
                    rtn = await handler.UninstallIntelSdk(data);
                    break;
                case "checkAlive":
                    rtn = handler.CheckAlive(data);
                    break;
                case "openPerformanceWindow":
                    rtn = handler.OpenPerformanceWindow(data);
                    break;
                case "exitGameMode":
                    logger.LogInformation("用户通过右键菜单退出游戏模式");
                    // Asks the host to stop through IHostApplicationLifetime and replies true
                    // without waiting for the stop. When AppContext.ServiceProvider is null,
                    // nothing stops but the reply is still true.
                    AppContext.ServiceProvider?.GetRequiredService<IHostApplicationLifetime>()?.StopApplication();
                    rtn = JsonSerializer.Serialize(new Result<bool>(true));
                    break;
                case "deleteAccount":
                    rtn = handler.DeleteAccount();
                    break;
                case "getWindowAlive":
                    rtn = handler.GetWindowAlive(data);
                    break;
                case "getActiveAppList":
                    rtn = await handler.GetActiveApplications(data);
                    break;
                case "getAppShareInfo":
                    rtn = await handler.GetShareApplication();
                    break;
                case "getCaptureAppShareInfo":
                    rtn = await handler.GetCaptureApp();
                    break;
                case "getBoundaryRecord":
                    rtn = await handler.GetBoundaryRecord();
                    break;
            }
            // Unknown names and empty handler replies end here with a false Result, and the method
            // name and its raw data are logged.
            if (string.IsNullOrEmpty(rtn))
            {
                rtn = JsonSerializer.Serialize(new Result<bool>(false, "未知的处理方法"));
                logger.LogWarning("response web request: 未实现的方法 method:{0},response data:{1}", method, data);
            }
            return rtn;
        }

        /// <summary>
        /// 向指定窗口发送通知事件
        /// </summary>
        /// <param name="wndIntType">窗口枚举的int值</param>
        /// <param name="msgType">http/ws事件类型</param>
        /// <param name="data">事件数据区内容</param>
        /// <returns></returns>
        public string Notify(int wndIntType, string msgType ,string data)
        {
            // data must be JSON text. JsonNode.Parse throws on anything else, and Notify does not
            // catch it. The parsed node becomes the payload's Data, so it is nested as JSON rather
            // than as an escaped string.
            var messagePayload = new MessagePayload()
            {
                TargetId = wndIntType,
                Type = msgType,
                Data = JsonNode.Parse(data)
            };
            var result = Broadcast(wndIntType, messagePayload);

            // Broadcast returns false when it found no web window for the type or when posting to
            // any of them failed. Both cases give this same reply.
            if (!result)
                return "{\"success\":false,\"error\":\"窗口不存在\"}";
            
            return "{\"success\":true}";
        }

        public async Task<string> CallWebMethod(int wndIntType, string jsCode)
        {
            var wndType = (WindowType)wndIntType;

            // Script runs in exactly one window. All throws, and so does a type whose open window
            // is missing or is not a WebWindowBase; callers get exceptions here, not a JSON
            // failure reply.
            if (wndType == WindowType.All)
            {
                throw new Exception("请指明具体窗口");
            }
            else
            {
                var window = WindowManager.Instance.GetActiveWindow(wndType);
                if (window is not WebWindowBase wnd)
                {
                    throw new Exception("窗口不存在");
                }
                return await wnd.CallWebMethodAsync(jsCode);
            }
        }

        /// <summary>
        /// 向所有窗口广播事件
        /// </summary>
        /// <param name="wndIntType">窗口枚举的int值</param>
        /// <param name="message">事件消息内容</param>
        /// <returns></returns>
        public bool Broadcast(int wndIntType, MessagePayload message)
        {
            var wndType = (WindowType)wndIntType;
            // Native-notify messages aimed at the chat or all target are acted on here before any
            // delivery. "loginSuccess" marks the user logged in and publishes LogInEvent, and
            // "log" writes the page's text to this logger. Both happen even when no window then
            // receives the message.
            if (wndType == WindowType.Chat || wndType == WindowType.All)
            {
                if (message.Type == "native-notify")
                {
                    if (message.Data is JsonNode dataNode)
                    {
                        // Only the actions loginSuccess and log are handled. Any other action is
                        // just delivered like a normal message.
                        var action = dataNode["action"].GetValue<string>();
                        if (action == "loginSuccess")
                        {
                            UserState.IsLogin = true;
                            eventAggregator.GetEvent<LogInEvent>().Publish();
                        }

                        if (action == "log")
                        {
                            try
                            {
                                // level is cast straight to LogLevel, e.g. 2 becomes Information
                                // and 4 becomes Error. A missing level or log throws and is
                                // recorded as a webLog error, so that page log line is dropped.
                                int level = dataNode["level"].GetValue<int>();
                                string log = dataNode["log"].GetValue<string>();
                                
                                logger.Log((LogLevel)level, log + "---webLog");
                            }
                            catch (Exception ex) 
                            {

                                logger.LogError(ex, "webLog error");
                            }
                        }
                    }
                }
            }
            //作用域：获取所有活动的WebWindowBase窗体
            IEnumerable<WebWindowBase> needNotifyWnds = null;
            // All takes every web window WindowManager lists. Any other type except Chat takes its
            // open window when that window is a WebWindowBase. Chat selects no window, so a
            // chat-targeted message is only handled above and Broadcast returns false.
            if (wndType == WindowType.All)
            {
                needNotifyWnds = WindowManager.Instance.GetAllWebWindows();
            }
            else if (wndType != WindowType.Chat)
            {
                var window = WindowManager.Instance.GetActiveWindow(wndType);
                if (window is WebWindowBase wnd)
                    needNotifyWnds = [wnd];
            }


            // Serialized once, then reused for the IPC relay and for every window.
            var msg = JsonSerializer.Serialize(
                message
            );
            // In the partner channel, messages for All or Pumpkin are also sent over IPC as a
            // PostWebMessage request. Task.Run makes this fire-and-forget: Broadcast neither waits
            // for it nor reflects it in its result, and a failed send is only logged.
            if (AppContext.ProductType == ProductChannel.BridaZa)
            {
                if (wndType == WindowType.All || wndType == WindowType.Pumpkin)
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            await Infrastructure.IPC.MessageWindow.SendRequestAsync(new Infrastructure.IPC.IpcMessage { method = "PostWebMessage", content = msg });
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex,  "向Fabrikam中的Web发送通知失败");
                        }
                    });
                }
            }

            // No target window means false, even when the IPC relay above was started.
            if (needNotifyWnds == null || needNotifyWnds.Count() == 0)
                return false;
            // Posting to WebView2 needs the UI thread, so each window gets the message there before
            // this returns. A window that can't take it (closing, or its WebView2 not made yet) is
            // logged and makes the result false; the other windows still get it.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                var posted = true;
                foreach (var wnd in needNotifyWnds)
                {
                    try
                    {
                        (wnd.WebView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 未初始化")).PostWebMessageAsJson(msg);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "向窗口发送消息失败 {0}", wnd.WindowType);
                        posted = false;
                    }
                }
                return posted;
            });
        }

        public string GetHost()
        {
            // Returns the same constant string on every call.
            return "brinoro";
        }
    }
}
