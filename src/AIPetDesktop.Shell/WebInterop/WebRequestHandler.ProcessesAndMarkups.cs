/*
 * Handlers for the WebRequestHandler partial class: each takes a JSON string from the web page,
 * acts on a desktop service, and returns a JSON string whose "state" field reports the outcome.
 * Services are resolved from AppContext.ServiceProvider on every call instead of being kept in
 * fields. Handlers with a try block turn any exception into a state=false reply, so the page gets
 * JSON back instead of an error. The screen-share handlers run their work inside Task.Run. The
 * game-assistant handlers, apart from CancelMarkup, first resolve IntelGameAssistantController and
 * check IsSupportedIntelUltraCPU before touching stored scene data.
 */
using AIPetDesktop.Domain.EventBus;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure;
using AIPetDesktop.Infrastructure.DataReport;
using AIPetDesktop.Infrastructure.Extensions;
using AIPetDesktop.Infrastructure.Singleton;
using AIPetDesktop.Infrastructure.Win32;
using AIPetDesktop.Shell.Controls;
using AIPetDesktop.Shell.WindowManagement;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLog;
using Prism.Events;
using Sentry;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using static AIPetDesktop.Infrastructure.Win32.Win32API;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using static AIPetDesktop.Domain.Jobs.AppScreenShare.AppScreenSharePermissionManager;
using AIPetDesktop.Domain.Jobs.AppScreenShare;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;
namespace AIPetDesktop.Shell.WebInterop
{
    /// <summary>
    /// 通用性 
    /// OnInputFocusChanged
    /// DataReport
    /// GetProcessList
    /// ToggleProcess
    /// ToggleAllProcesses
    /// CheckAlive
    /// DeleteAccount
    /// </summary>
    public partial class WebRequestHandler
    {
        
        /// <summary>
        /// App页面获取到了输入焦点
        /// </summary>
        public string OnInputFocusChanged(string data)
        {

            // A missing "isFocus" key or a JSON null leaves isFocus null, and null takes the else
            // branch just as false does, so only an explicit true makes the window active.
            bool? isFocus = JsonNode.Parse(data)?["isFocus"]?.GetValue<bool>();
            // Only an AppStore window that WindowManager currently reports as active is affected;
            // without one, nothing changes.
            var popupWindow = WindowManager.Instance.GetActiveWindow(WindowType.AppStore);
            if (popupWindow is not null)
            {
                if (isFocus == true)
                {
                    logger.LogInformation("设置窗口活跃");
                    Win32API.SetWindowActive(popupWindow);
                }
                else
                {
                    logger.LogInformation("设置窗口不活跃");
                    Win32API.SetWindowNoActive(popupWindow);

                }
            }
            
            // Success is reported even when no AppStore window was found.
            return JsonSerializer.Serialize(new { state = true });
        }

        /// <summary>
        /// 数据上报窗口接口
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string DataReport(string data)
        {
            try
            {
                // Expected shape: {"data":{"eventName":"click","reportParams":{"k":1}}}; eventName
                // "click" and reportParams {"k":1} are read from it.
                JsonNode? jsonNode = JsonNode.Parse(data);
                string? eventName = jsonNode?["data"]?["eventName"]?.GetValue<string>();
                JsonNode? reportParams = jsonNode?["data"]?["reportParams"];
                // An empty or missing eventName or a missing reportParams is rejected here; this
                // reply uses a "message" key, while the catch below uses "error".
                if (string.IsNullOrEmpty(eventName) || reportParams == null)
                {
                    return JsonSerializer.Serialize(new { state = false, message = "json格式不正确" });
                }
                // GetRequiredService throws when IDataReporter is not registered, and the result
                // is null only when ServiceProvider itself is null; both cases end in the catch as
                // state=false with the exception text.
                IDataReporter? dataReporter = AppContext.ServiceProvider?.GetRequiredService<IDataReporter>();
                if (dataReporter == null)
                {
                    throw new Exception("Data Report is null");
                }
                // The same dictionary instance goes to the reporter and to the event bus, so
                // subscribers of DataReportEvent see exactly the keys that were tracked.
                Dictionary<string, object?> dict = reportParams.JsonNodeToDictionary();
                dataReporter.TrackEvent(eventName, dict);
                // The event is published only after TrackEvent returns; if tracking throws,
                // subscribers are not notified.
                _eventAggregator.GetEvent<DataReportEvent>().Publish((eventName, dict));
                return JsonSerializer.Serialize(new { state = true });

            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { state = false, error = ex.Message });
            }
        }

        /// <summary>
        /// 获取进程列表
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> GetProcessList(string data)
        {
            try
            {
                // Service resolution and the permission lookup run on a thread-pool thread; an
                // exception thrown inside the lambda resurfaces at this await and is handled by
                // the catch below.
                return await Task.Run(async () =>
                {
                    AppScreenSharePermissionManager? appScreenSharePermissionManager = AppContext.ServiceProvider?.GetRequiredService<AppScreenSharePermissionManager>();
                    if (appScreenSharePermissionManager == null)
                    {
                        // Reached only when ServiceProvider is null; an unregistered manager
                        // throws instead and lands in the catch.
                        return JsonSerializer.Serialize(new { state = false, error = "Init Error, Please try again later." });
                    }
                    List<AppSharePermissionClass> res = await appScreenSharePermissionManager.GetAllAppSharePermission();
                    // The permission list is serialized as the "data" array beside state=true.
                    return JsonSerializer.Serialize(new { state = true, data = res });
                });
            }
            catch (Exception e)
            {
                return JsonSerializer.Serialize(new { state = false, error = e.Message });
            }
        }

        /// <summary>
        /// 更新进程列表
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> ToggleProcess(string data)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    // Expects {"permission":true,"path":"..."}; the input is parsed once per key,
                    // and a missing path stays null.
                    bool? permission = JsonNode.Parse(data)?["permission"]?.GetValue<bool>();
                    string? path = JsonNode.Parse(data)?["path"]?.GetValue<string>();
                    // 权限不能为空
                    if (permission == null)
                        throw new Exception("Data Error");
                    AppScreenSharePermissionManager? appScreenSharePermissionManager = AppContext.ServiceProvider?.GetRequiredService<AppScreenSharePermissionManager>();
                    //同步进程列表
                    appScreenSharePermissionManager!.SetAppSharePermission(path!, permission.Value);
                    // Success means SetAppSharePermission returned without throwing; its own
                    // result, if any, is not inspected.
                    return JsonSerializer.Serialize(new { state = true });
                });
            }
            catch (Exception e)
            {
                // Includes the "Data Error" thrown above for a missing permission, so that case
                // also replies with state=false.
                return JsonSerializer.Serialize(new { state = false, error = e.Message });
            }
        }

        public async Task<string> ToggleAllProcesses(string data)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    // Unlike ToggleProcess, a missing permission returns the error reply directly
                    // instead of throwing into the catch.
                    bool? permission = JsonNode.Parse(data)?["permission"]?.GetValue<bool>();
                    // 权限不能为空
                    if (permission == null)
                        return JsonSerializer.Serialize(new { state = false, error = "Data Error" });
                    // setResult carries the manager's own success flag; it is null only when
                    // ServiceProvider is null, and the reply then has "state": null.
                    bool? setResult = AppContext.ServiceProvider?.GetRequiredService<AppScreenSharePermissionManager>().SetAllAppSharePermission(permission.Value);
                    return JsonSerializer.Serialize(new { state = setResult });
                });
            }
            catch (Exception e)
            {
                return JsonSerializer.Serialize(new { state = false, error = e.Message });
            }
        }

        /// <summary>
        /// 心跳 App调用
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string CheckAlive(string data)
        {
            // 只是心跳包，App接受此信息表名WallpaperWindow已启动完全
            return JsonSerializer.Serialize(new { state = true });
        }

        /// <summary>
        /// 打开Performance窗口
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string OpenPerformanceWindow(string data)
        {
            // When _eventAggregator is null, nothing is published but success is still reported.
            _eventAggregator?.GetEvent<OpenPerformanceWindowEvent>().Publish();
            return JsonSerializer.Serialize(new { state = true });
        }

        /// <summary>
        /// 注销账户并删除账户本地信息
        /// </summary>
        public string DeleteAccount()
        {
            try
            {
                // Steps run in order: the token file, then the user data, then the shutdown
                // request; if deleting the file throws, the later steps are skipped and
                // state=false is returned. File.Delete does not throw when the file is already
                // absent.
                File.Delete(Path.Combine(AppContext.DataPath, "tokenInfo"));
                UserState.ClearUserData();
                // StopApplication only requests host shutdown and returns, so the success reply
                // below is still produced.
                AppContext.ServiceProvider?.GetRequiredService<IHostApplicationLifetime>()?.StopApplication();
                return JsonSerializer.Serialize(new { state = true });
            }
            catch (Exception e)
            {
                return JsonSerializer.Serialize(new { state = false, error = e.Message });
            }
        }

        // 游戏助手

        /// <summary>
        /// 获取游戏标注详情
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> GetGameMarkupDetail(string data)
        {
            try
            {
                // Expects {"info":{"event_id":"42"}}; event_id must be a JSON string, otherwise
                // GetValue<string> throws and the generic failure reply is returned.
                string? id = JsonNode.Parse(data)?["info"]?["event_id"]?.GetValue<string>();

                var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (controller == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantController未初始化" });
                }
                if (!controller.IsSupportedIntelUltraCPU)
                {
                    logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                    return JsonSerializer.Serialize(new { state = false, error = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
                }
                // Convert.ToInt64 turns "42" into 42 and a null id into 0; a non-numeric id throws
                // a FormatException, which is caught below.
                var result = await controller.GetGameSceneOverviewDetailFromDb(Convert.ToInt64(id));
                return JsonSerializer.Serialize(new { state = true, error = "", successData = result });
            }
            catch (Exception e)
            {
                logger.LogError(e, "获取游戏列表失败");
                // The reply carries a fixed message and the exception detail goes only to the log.
                return JsonSerializer.Serialize(new { state = false, error = "获取游戏列表失败" });
            }
        }

        /// <summary>
        /// 准备记录
        /// </summary>
        /// <returns></returns>
        public string ReadyRecordLocationAdvice()
        {
            try
            {
                // Performs only the controller and CPU checks shared with the other markup
                // handlers and reports their outcome; nothing is started here.
                var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (controller == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantController未初始化" });
                }
                if (!controller.IsSupportedIntelUltraCPU)
                {
                    logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                    return JsonSerializer.Serialize(new { state = false, error = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
                }
                return JsonSerializer.Serialize(new { state = true, error = "" });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Ready Record Location Advice");
                return JsonSerializer.Serialize(new { state = false, error = "Ready Record Location Advice" });
            }
        }

        /// <summary>
        /// 取消标注
        /// </summary>
        /// <returns></returns>
        public async Task<string> CancelMarkup()
        {
            // There is no try block here: a null ServiceProvider or an unregistered
            // GameMarkupController throws to the caller. The body has no await, so it runs to
            // completion before the returned task is handed back.
            AppContext.ServiceProvider!.GetRequiredService<GameMarkupController>().OnCancelMarkup();
            return JsonSerializer.Serialize(new { state = true, error = "", successData = "" });
        }

        public async Task<string> BackToDraftMarkup(string data)
        {
            try
            {
                var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (controller == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantController未初始化" });
                }
                if (!controller.IsSupportedIntelUltraCPU)
                {
                    logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                    return JsonSerializer.Serialize(new { state = false, error = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
                }

                // Expects {"info":{"event_list":[3,7]}}, which deserializes to the ids 3 and 7; a
                // missing list is replaced by an empty array so that it fails the count check
                // below instead of throwing.
                JsonNode? eventList = JsonNode.Parse(data)?["info"]?["event_list"];
                // Non-integer elements such as strings make Deserialize throw, which ends in the
                // catch's fixed error reply.
                List<long>? scenesIdList = JsonSerializer.Deserialize<List<long>>(eventList ?? new JsonArray());
                if (scenesIdList == null || scenesIdList.Count == 0)
                {
                    logger.LogError("BackToDraftMarkup Error: 参数错误");
                    return JsonSerializer.Serialize(new { state = false, error = "参数错误" });
                }
                // The controller's success flag and error text are passed through to the reply
                // unchanged.
                var (success, error) = await controller.BackToDraft(scenesIdList);
                return JsonSerializer.Serialize(new { state = success, error = error });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Back To Draft Markup Error");
                return JsonSerializer.Serialize(new { state = false, error = "Back To Draft Markup Error" });
            }
        }

        /// <summary>
        /// 删除游戏标注
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> DeleteGameMarkup(string data)
        {
            try
            {
                var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (controller == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantController未初始化" });
                }
                if (!controller.IsSupportedIntelUltraCPU)
                {
                    logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                    return JsonSerializer.Serialize(new { state = false, error = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
                }

                JsonNode? eventList = JsonNode.Parse(data)?["info"]?["event_list"];
                // Parsed the same way as in BackToDraftMarkup, so an empty or missing event_list
                // is rejected before any deletion.
                List<long>? scenesIdList = JsonSerializer.Deserialize<List<long>>(eventList ?? new JsonArray());
                if (scenesIdList == null || scenesIdList.Count == 0)
                {
                    logger.LogError("DeleteGameMarkup Error: 参数错误");
                    return JsonSerializer.Serialize(new { state = false, error = "参数错误" });
                }

                // Every id is attempted even after a failure. For [1,2,3] where only 2 fails, all
                // three are tried, state becomes false, and error holds 2's message; with several
                // failures, error keeps the last one.
                bool success = true;
                string error = "";
                foreach (var id in scenesIdList)
                {
                    var res = await controller.DeleteGameSceneByDb(id);
                    if (!res.success)
                    {
                        // Only failing results reach this line, so the AND always sets success to
                        // false and it stays false for the rest of the loop.
                        success &= res.success;
                        error = res.error;
                    }
                }
                return JsonSerializer.Serialize(new { state = success, error = error });
            }
            catch (Exception e)
            {
                logger.LogError(e, "DeleteGameMarkup Error:");
                return JsonSerializer.Serialize(new { state = false, error = "删除失败" });
            }
        }

        /// <summary>
        /// 修改游戏标注信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<string> SaveGameMarkupInfo(string data)
        {
            try
            {
                var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (controller == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantController未初始化" });
                }
                if (!controller.IsSupportedIntelUltraCPU)
                {
                    logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                    return JsonSerializer.Serialize(new { state = false, error = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
                }

                // ToString on the detailInfo node yields text that is deserialized into
                // GameSceneDetailInfo below; a missing detailInfo gives null and is rejected as a
                // parameter error.
                string? detailInfoStr = JsonNode.Parse(data)?["info"]?["detailInfo"]?.ToString();
                if (string.IsNullOrEmpty(detailInfoStr))
                {
                    logger.LogError("SaveGameMarkupInfo Error: 参数错误");
                    return JsonSerializer.Serialize(new { state = false, error = "参数错误" });
                }
                GameSceneDetailInfo? detailInfo = JsonSerializer.Deserialize<GameSceneDetailInfo>(detailInfoStr);
                // The controller's tuple becomes the reply's state and error as they are.
                var (success, error) = await controller.ModifyGameSceneDetailInfoByDB(detailInfo!);
                return JsonSerializer.Serialize(new { state = success, error = error });
            }
            catch (Exception e)
            {
                logger.LogError(e, "SaveGameMarkupInfo Error");
                // Unlike the other markup handlers, this one returns the exception message itself
                // rather than a fixed text.
                return JsonSerializer.Serialize(new { state = false, error = e.Message });
            }
        }

        /// <summary>
        /// Intel游戏助手场景包 获取场景包列表
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetIntelGameDataPackageList()
        {
            try
            {
                IntelGameAssistantController? intelGameAssistantController = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
                if (intelGameAssistantController == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantController未初始化" });
                }

                // The lifetime service is resolved and null-checked here; it is not used further.
                IntelGameAssistantLifetime? intelGameAssistantLifetime = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantLifetime>();
                if (intelGameAssistantLifetime == null)
                {
                    return JsonSerializer.Serialize(new { state = false, error = "IntelGameAssistantLifetime未初始化" });
                }

                logger.LogInformation("开始部署");
                // The CPU check comes only after both services have been resolved, and its reply
                // text differs from the other game-assistant handlers.
                if (!intelGameAssistantController.IsSupportedIntelUltraCPU)
                {
                    logger.LogWarning("当前计算机并非Intel-Ultra系列,部署功能不可使用");
                    return JsonSerializer.Serialize(new { state = false, error = "该功能仅限intel AI PC机型使用" });
                }

                var res = await intelGameAssistantController.HandleScenesCloudData();
                // SerializeToNode converts the result to a JSON node first, so successData is
                // embedded in the reply as nested JSON.
                return JsonSerializer.Serialize(new { state = true, successData = JsonSerializer.SerializeToNode(res) });
            }
            catch (Exception e)
            {
                logger.LogError(e, "获取数据包列表失败");
                return JsonSerializer.Serialize(new { state = false, error = e.Message });
            }
        }
    }
}
