/*
 * Handles web-page requests that open, inspect and resize native windows, and replies to each with
 * JSON text. OpenWindow reads a request whose fields sit under "data". It sends a few window types
 * to their own handlers or to an event. Otherwise it activates an open window of the requested
 * type, or builds one from that type's default configuration. The other window commands read
 * "windowId" at the top level and go through InvokeOnRequestWindow, which finds the open window on
 * the UI thread and wraps the command's return value in a success/data reply. Each public method
 * here turns exceptions into a failure reply instead of throwing.
 */
using AIPetDesktop.Domain;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.EventBus;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure;
using AIPetDesktop.Infrastructure.Win32;
using AIPetDesktop.Shell.Controls;
using AIPetDesktop.Shell.Controls.WebWindow;
using AIPetDesktop.Shell.WindowManagement;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.JavaScript;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WebInterop
{
    public partial class WebRequestHandler
    {
        /// <summary>
        /// 打开子窗体请求
        /// </summary>
        public async Task<string> OpenWindow(string data)
        {
            // Parsing, window lookup and creation all sit inside this try. A malformed request or
            // a failed creation therefore comes back as a false Result carrying ex.ToString(), the
            // full exception text, rather than the short message the other commands return.
            try
            {
                var node = JsonNode.Parse(data);
                // Fields are nested under "data", e.g.
                // {"data":{"windowId":3,"params":{"tab":"a"}}}. A missing windowId makes this line
                // throw, and the catch reply is returned.
                var wndType = node["data"]["windowId"].GetValue<int>();
                //解析参数数据类型
                var paramsNode = node["data"]["params"];
                // Stays empty when there are no params or when they are not a JSON object, because
                // ConvertJsonToUrlParams returns null for anything but an object.
                string urlParms = "";
                if (paramsNode != null)
                {
                    urlParms = ConvertJsonToUrlParams(paramsNode) ?? "";
                }
                //打开的是音视频窗口
                if (wndType == (int)WindowType.MultiMediaWindow)
                {
                    // Passes the text of params.data on, so the query string built above is not
                    // used on this path.
                    return await OpenMultiMediaWindow(paramsNode["data"].ToString());
                }
                //打开的是合作方首页窗口
                else if (wndType == (int)WindowType.ZenreViaActivity && AppContext.ProductType == ProductChannel.BridaZa)
                {
                    // Only a logged-in user gets the home route with the query string; otherwise
                    // an empty string is published. Outside the partner channel this window type
                    // falls through to the generic path below.
                    var url = UserState.IsLogin ? $"home/home?{urlParms}" : "";
                    _eventAggregator?.GetEvent<OpenHomeWindowEvent>().Publish(url);
                    return JsonSerializer.Serialize(new Result<bool>(true));
                }
                //打开的是合作方活动窗口
                else if (wndType == (int)WindowType.ZenreViaWindow)
                {
                    // Reads data.url, not params. A missing url passes null on.
                    return await OpenActivityWindow(node["data"]?["url"]?.ToString());
                }
                //打开的是其它窗口
                else
                {
                    //说明正是激活已存在的窗体
                    var existingWnd = WindowManager.Instance.GetActiveWindow((WindowType)wndType);
                    // An open window of this type is reused. It is raised, and its page gets an
                    // active_window_event whose payload is
                    // {"action":"activeWindow","params":{"windowId":…,"params":…}}. The new params
                    // reach the page through this event, not through its URL.
                    if (existingWnd != null)
                    {
                        existingWnd.BringToFront();
                        // When the registered IWebInterop is WebRquestDispatcher, Notify parses
                        // notifyData and posts it to the open web window of this type.
                        var dispatcherService = AppContext.ServiceProvider?.GetRequiredService<IWebInterop>();
                        if (dispatcherService == null)
                            return JsonSerializer.Serialize(new Result<bool>(false, "WebDispatcher is null"));

                        var notification = new Dictionary<string, object>();
                        notification["action"] = "activeWindow";
                        notification["params"] = new Dictionary<string, object>
                        {
                            ["windowId"] = wndType,
                            ["params"] = paramsNode
                        };

                        var notifyData = JsonSerializer.Serialize(notification);
                        dispatcherService.Notify(wndType, "active_window_event", notifyData);


                        return JsonSerializer.Serialize(new Result<bool>(true));
                    }

                    // Reached only when no window of this type is open. The default configuration
                    // carries the query string as UrlParams into TryCreateWindow. A null config or
                    // a null window ends with a false Result.
                    var config = WindowManager.GetDefaultConfig((WindowType)wndType);
                    if (config == null)
                        return JsonSerializer.Serialize(new Result<bool>(false, "窗体类型不存在"));
                    config.UrlParams = urlParms;
                    var window = await WindowManager.Instance.TryCreateWindow(config);
                    if (window == null)
                        return JsonSerializer.Serialize(new Result<bool>(false, "创建窗体失败"));

                    window.BringToFront();
                    window.Show();
                    // The index window is also made the application's MainWindow. It and the two
                    // types below get SetWindowNoActive after being shown.
                    if (wndType == (int)WindowType.IndexWindow)
                    {
                        window.SetWindowNoActive();
                        Application.Current.MainWindow = window;
                    }
                    if (wndType == (int)WindowType.BubbleButton || wndType == (int)WindowType.PumpkinSetting)
                    {
                        window.SetWindowNoActive();
                    }
                    return JsonSerializer.Serialize(new Result<bool>(true));
                }
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new Result<bool>(false, ex.ToString()));
            }
        }
        /// <summary>
        /// 获取窗口是否最大化
        /// 请求 {"windowId": 窗口类型}；data 为窗口是否最大化
        /// </summary>
        public string GetWindowMaximizedState(string data)
        {
            // Unlike OpenWindow, these commands read windowId at the top level, e.g.
            // {"windowId":2}. The reply is {"success":true,"data":true} when that window is
            // maximized.
            return InvokeOnRequestWindow(data, (window, req) => window.WindowState == WindowState.Maximized);
        }

        /// <summary>
        /// 最小化窗口
        /// 请求 {"windowId": 窗口类型}
        /// </summary>
        public string MinimizeWindow(string data)
        {
            return InvokeOnRequestWindow(data, (window, req) =>
            {
                window.WindowState = WindowState.Minimized;
                return null;
            });
        }

        /// <summary>
        /// 最大化/还原窗口
        /// 请求 {"windowId": 窗口类型}；最大化的窗口还原，其它的最大化；data 为之后是否最大化
        /// </summary>
        public string MaximizeWindow(string data)
        {
            return InvokeOnRequestWindow(data, (window, req) =>
            {
                // Toggles between Maximized and Normal. A maximized window is restored and the
                // reply's data is false; a minimized or normal window is maximized and the data is
                // true.
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return window.WindowState == WindowState.Maximized;
            });
        }

        /// <summary>
        /// 设置窗口尺寸
        /// 请求 {"windowId": 窗口类型, "width": 宽, "height": 高}（WPF单位，大于0）
        /// </summary>
        public string SetWindowSize(string data)
        {
            return InvokeOnRequestWindow(data, (window, req) =>
            {
                // A missing width or height reads as 0 and fails the check below. The throw
                // becomes a success false reply with its message through InvokeOnRequestWindow,
                // and the window keeps its size.
                var width = req["width"]?.GetValue<double>() ?? 0;
                var height = req["height"]?.GetValue<double>() ?? 0;
                if (width <= 0 || height <= 0)
                {
                    throw new ArgumentException("窗口尺寸无效");
                }
                window.Width = width;
                window.Height = height;
                return null;
            });
        }

        /// <summary>
        /// 打开当前Web窗口的开发者工具
        /// 当前窗口为获得焦点的Web窗口；data 为其窗口类型
        /// </summary>
        public async Task<string> OpenDevTools()
        {
            try
            {
                // InvokeAsync runs the lookup on the UI thread and its string result is awaited.
                // The first web window whose IsActive is true is chosen; with none, or with its
                // WebView2 core not created, the reply is a failure.
                return await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var window = WindowManager.Instance.GetAllWebWindows().FirstOrDefault(w => w.IsActive);
                    if (window?.WebView.CoreWebView2 == null)
                    {
                        return JsonSerializer.Serialize(new { success = false, message = "没有活动的Web窗口" });
                    }
                    window.WebView.CoreWebView2.OpenDevToolsWindow();
                    return JsonSerializer.Serialize(new { success = true, data = (int)window.WindowType });
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 按页面绘制的图片更新桌宠窗口的点击穿透区域
        /// 请求 {"windowId": 窗口类型, "image": 页面绘制内容的图片，PNG的data URL（data:image/png;base64,...）或base64}；
        /// 图片铺满整个窗口，透明处点击穿透到下层窗口。只用于透明窗口。
        /// </summary>
        public string UpdateMainWindowHitTest(string data)
        {
            return InvokeOnRequestWindow(data, (window, req) =>
            {
                // Only TransparentWebWindow has UpdateHitTestRegion, so any other window type
                // gives a success false reply.
                if (window is not TransparentWebWindow transparentWindow)
                {
                    throw new ArgumentException("窗口不支持点击穿透");
                }
                var image = req["image"]?.GetValue<string>();
                if (string.IsNullOrEmpty(image))
                {
                    throw new ArgumentException("图片为空");
                }
                // A data URL carries the base64 after its first comma.
                if (image.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "data:image/png;base64,AAAA" becomes "AAAA". Text without the
                    // prefix is taken as bare base64, and text that is not valid base64 makes
                    // Convert.FromBase64String throw, giving a failure reply.
                    image = image[(image.IndexOf(',') + 1)..];
                }
                transparentWindow.UpdateHitTestRegion(Convert.FromBase64String(image));
                return null;
            });
        }

        /// <summary>
        /// Runs the action on the UI thread with the open window of the type the request's
        /// "windowId" names; the reply's data is what the action returns. success is false when
        /// that window is not open or the action throws (the exception's message).
        /// </summary>
        private string InvokeOnRequestWindow(string data, Func<Window, JsonNode, object?> action)
        {
            try
            {
                // Parsing happens on the calling thread. The lookup and the action run inside
                // Dispatcher.Invoke, which blocks until the UI thread finishes and rethrows the
                // action's exceptions here, so the outer catch turns them into
                // {"success":false,"message":…}.
                var req = JsonNode.Parse(data);
                var windowId = req["windowId"].GetValue<int>();
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = WindowManager.Instance.GetActiveWindow((WindowType)windowId);
                    if (window == null)
                    {
                        return JsonSerializer.Serialize(new { success = false, message = "窗口不存在" });
                    }
                    // A null from the action serializes as "data":null, and a bool as true or
                    // false.
                    return JsonSerializer.Serialize(new { success = true, data = action(window, req) });
                });
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 将JSON对象转换为URL参数，如 {"a":1,"b":"x y"} 转为 a=1&amp;b=x+y；不是对象时返回null
        /// </summary>
        private string? ConvertJsonToUrlParams(JsonNode node)
        {
            // An empty object gives an empty string. For example, {"a":1,"b":"x y","c":{"d":2}}
            // gives a=1&b=x+y&c=%7b%22d%22%3a2%7d, and a null value gives an empty value such as
            // c=.
            if (node is not JsonObject obj)
            {
                return null;
            }
            // Strings are sent as they are, any other value as its JSON text.
            return string.Join("&", obj.Select(p => $"{HttpUtility.UrlEncode(p.Key)}={HttpUtility.UrlEncode(p.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : p.Value?.ToJsonString() ?? "")}"));
        }

    }
}
