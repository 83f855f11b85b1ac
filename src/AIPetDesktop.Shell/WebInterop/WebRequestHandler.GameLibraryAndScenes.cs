/*
 * Answers calls from the embedded web page about the game library, the screen edge check and Intel
 * assistant scene data, and most paths return a JSON string with a success flag. Each method
 * resolves its service from AppContext.ServiceProvider on every call and reads request values with
 * JsonNode, mostly under "info". The Intel-related methods share one guard: resolve
 * IntelGameAssistantController and require IsSupportedIntelUltraCPU before using the repository or
 * GameMarkupController. Exceptions are caught and become success false with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AIPetDesktop.Domain.Jobs.VisibleApplication;
using AIPetDesktop.Domain.Modules.GameLibrary;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using AIPetDesktop.Domain.Modules.SystemMessage;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.Controls.WebWindow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell.WebInterop;

public partial class WebRequestHandler
{
    /// <summary>
    /// Dispatches on info.function and reads arguments from info.params; a missing parameter
    /// arrives at the controller as null. For example
    /// {"info":{"function":"gameStart","params":{"game_id":12}}} calls StartGame(12) and returns
    /// {"success":true,"data":&lt;bool&gt;}, so success only means the call completed and data
    /// carries the controller's own result.
    /// </summary>
    public async Task<string> processingGameLibraryRequest(string data)
    {
        try
        {
            var jsonObj = JsonNode.Parse(data);
            string? function = jsonObj?["info"]?["function"]?.GetValue<string>();
            var controller = AppContext.ServiceProvider?.GetRequiredService<GameLibraryExport>();
            // GetRequiredService throws rather than returning null when the service is not
            // registered, so this branch is taken only when ServiceProvider itself is null.
            if (controller == null)
               return JsonSerializer.Serialize(new { success = false, message = "game library init error" });
               
            switch (function)
            {
                case "getGameStartData":
                    GameLibraryExport.GameFrontData gameFrontData = await controller.GetLocalGameInfo(jsonObj?["info"]?["params"]?["game_id"]?.GetValue<int>());
                    return JsonSerializer.Serialize(new { success = true, data = gameFrontData });
                case "setGameStartPathData":
                    bool pathSaved= await controller.setLocalGamePath(jsonObj?["info"]?["params"]?["game_id"]?.GetValue<int>(), jsonObj?["info"]?["params"]?["game_path"]?.GetValue<string>(),jsonObj?["info"]?["params"]?["arguments"]?.GetValue<string>());
                    return JsonSerializer.Serialize(new { success = true, data = pathSaved });
                case "setGameDefault":
                    bool defaultSourceSet = await controller.SetDefaultGameSource(jsonObj?["info"]?["params"]?["game_id"]?.GetValue<int>(),jsonObj?["info"]?["params"]?["source"]?.GetValue<string>());
                    return JsonSerializer.Serialize(new { success = true, data = defaultSourceSet });
                case "gameStart":
                    bool gameStarted = await controller.StartGame(jsonObj?["info"]?["params"]?["game_id"]?.GetValue<int>());
                    return JsonSerializer.Serialize(new { success = true, data = gameStarted });
                case "getGameList":
                    List<int> gameIds= await controller.GetLocalGameList();
                    return JsonSerializer.Serialize(new { success = true, data = gameIds });
                // This also catches a missing or null function, and it reports under "data" rather
                // than "message".
                default:
                    return JsonSerializer.Serialize(new { success = false, data = "Unsupported operations" });
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON from JsonNode.Parse, or a game_id sent as a string so that
            // GetValue<int> throws, ends up here.
            return JsonSerializer.Serialize(new { success = false, message = "Error :"+ex.Message});
        }
        
    }   
    
    
    
    /// <summary>
    /// Builds a ScreenFlip EventForwarder with no window handle and runs its non-public
    /// PerformSimpleBoundaryCheck through reflection. If that method is renamed or its signature
    /// changes, GetMethod returns null and the failure message below is returned.
    /// </summary>
    public async Task<string> GetBoundaryRecord()
    {
        try
        {
            //启动屏幕翻转检测，读取屏幕翻转检测记录
            var eventForwarder = new EventForwarder( WindowType.ScreenFlip, IntPtr.Zero, null);
            // Exceptions thrown inside the invoked method reach the catch wrapped in
            // TargetInvocationException, so the logged ex.Message is the wrapper's message.
            var result = typeof(EventForwarder).GetMethod("PerformSimpleBoundaryCheck", BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(eventForwarder, null) as BoundaryCheckResult;
            if (result == null)
            {
                return JsonSerializer.Serialize(new { success = false, message = "边界检测失败" });
            }

            // 转换为字符串格式：left, right, none
            string triggerDirectionStr = result.TriggerDirection?.ToLowerInvariant();
            // Any value other than left or right, null included, collapses to "none", which maps
            // to CENTER. For example "Right" becomes right and RIGHT, and "top" becomes none and
            // CENTER.
            string triggerDirection = triggerDirectionStr == "left" ? "left" : 
                                    triggerDirectionStr == "right" ? "right" : "none";
            // 转换为视觉界面需要的大写格式：LEFT, RIGHT, CENTER
            string edgeFinder = triggerDirection == "left" ? "LEFT" : 
                                 triggerDirection == "right" ? "RIGHT" : "CENTER";

            // hasRecord needs both a trigger and a left or right direction, so WasTriggered true
            // with direction "top" still reports false. checkTime is the moment of this call, not
            // when the edge was hit.
            var boundaryCheckInfo = new
            {
                hasRecord = result.WasTriggered && triggerDirection != "none",
                direction = triggerDirection,
                edgeFinder = edgeFinder,
                checkTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                distanceToRight = result.DistanceToScreenRight,
                distanceToLeft = result.DistanceToScreenLeft
            };
            return JsonSerializer.Serialize(new { success = true,data= boundaryCheckInfo });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GetBoundaryRecord failed");
            return JsonSerializer.Serialize(new { success = false, message =ex.Message  });
        }  
        
    }
    
    
    /// <summary>
    /// 获取本地标注列表
    /// </summary>
    /// <returns></returns>
    public async Task<string> GetMarkupedGames()
    {
        try
        {
            // The controller is fetched only so this method can check the CPU gate; the list
            // itself comes from the static repository.
            var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
            if (controller == null)
            {
                return JsonSerializer.Serialize(new { success = false, message = "IntelGameAssistantController未初始化" });
            }
            // Unsupported hardware is an expected case, so it is logged as information and
            // returned as a normal failure.
            if (!controller.IsSupportedIntelUltraCPU)
            {
                logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                return JsonSerializer.Serialize(new { success = false, message = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
            }
            List<object> gameMarkups = IntelGameAssistantDbRepository.GetMarkupedGames();
            return JsonSerializer.Serialize(new { success = true, message = "", data = gameMarkups });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "获取游戏列表失败");
            return JsonSerializer.Serialize(new { success = false, message = "获取游戏列表失败" });
        }
    }
    
    /// <summary>
    /// 获取游戏标注记录列表
    /// </summary>
    /// <returns></returns>
    public async Task<string> GetSceneList(string data)
    {
        try
        {
            // info.game may be absent, in which case null is passed straight to GetSceneList.
            var jsonObj = JsonNode.Parse(data);
            var game = jsonObj?["info"]?["game"]?.GetValue<string>();
            var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
            if (controller == null)
            {
                return JsonSerializer.Serialize(new { success = false, message = "IntelGameAssistantController未初始化" });
            }
            if (!controller.IsSupportedIntelUltraCPU)
            {
                logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                return JsonSerializer.Serialize(new { success = false, message = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
            }
            List<GameSceneOverviewInfo> gameMarkups = IntelGameAssistantDbRepository.GetSceneList(game);
            // Overwrites each item's thumbnail path in place with its web resource form before
            // serializing, so the page receives loadable addresses instead of local file paths.
            foreach (var item in gameMarkups)
            {
                item.GamePicThumbnail = GameMarkupPathHelper.GetGameMarkupImageWebResource(item.GamePicThumbnail);
            }
            return JsonSerializer.Serialize(new { success = true, message = "", data = gameMarkups });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "获取游戏标注列表失败");
            return JsonSerializer.Serialize(new { success = false, message = "获取游戏标注列表失败" });
        }
    }

    
    /// <summary>
    /// 监测到设备在其他地方登陆
    /// </summary>
    /// <returns></returns>
    public async Task<string> DeveceSignedInAnotherDevice()
    {
        try
        {
            // Returns a bare string, not a JSON object, so HandleOnlineDevicesMessage returns a
            // different shape on this path than on its other paths.
            return "no need handler";

        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, message = ex.ToString() });
        }
    }

    /// <summary>
    /// 处理在线设备消息，当前设备不在在线列表中时按其他设备登录处理
    /// </summary>
    /// <returns></returns>
    public async Task<string> HandleOnlineDevicesMessage(string message)
    {
        try
        {
            // The device list is read from the top-level "message" node, not from "info".
            var jsonObj = JsonNode.Parse(message);
            OnlineDevices? onlineDevices = jsonObj?["message"]?.Deserialize<OnlineDevices>();
            var header = AppContext.GetCommonHeader();
            // The comparison with false holds only when the Windows list exists and lacks this
            // device's identifier. A null anywhere in the chain gives null, which is not equal to
            // false. For example a list of ["a","b"] with identifier "c" is treated as a sign-in
            // elsewhere.
            if (onlineDevices?.payload?.OnlinePlatformDevices?.Windows?.Contains(header["device-identifier"]) == false)
            {
                return await DeveceSignedInAnotherDevice();
            }
            // The no-action result is reported as success false.
            return JsonSerializer.Serialize(new { success = false, message = "no need handler" });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { success = false, message = ex.ToString() });
        }
    }

    /// <summary>
    /// 开始录制地点间建议
    /// </summary>
    /// <returns></returns>
    public async Task<string> StartRecordTheLocationAdvise(string data,bool? isConfirmed)
    {
        try
        {
            //VisibleApplicationMonitor处理，用户确认图片之后使用此方法设置游戏成为前台程序，
            var visibleMonitor = AppContext.ServiceProvider?.GetRequiredService<VisibleApplicationMonitor>();
            // The game is brought to the foreground before the controller checks run, so a focus
            // failure returns early even on supported hardware. When the monitor cannot be
            // resolved, the focus step is skipped.
            if (visibleMonitor != null)
            {
                if (!visibleMonitor.FocusForegroundApplication())
                {
                    return JsonSerializer.Serialize(new { success = false, message = "foreground process set focus error"});
                }
            }     
            var controller = AppContext.ServiceProvider?.GetRequiredService<IntelGameAssistantController>();
            if (controller == null)
            {
                return JsonSerializer.Serialize(new { success = false, message = "IntelGameAssistantController未初始化" });
            }
            if (!controller.IsSupportedIntelUltraCPU)
            {
                logger.LogInformation("当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用");
                return JsonSerializer.Serialize(new { success = false, message = "当前计算机并非Intel-Ultra系列,获取本地标注列表功能不可使用" });
            }
            // A plain member access is used here because reaching this line already proves
            // ServiceProvider is non-null.
            var gameMarkupController = AppContext.ServiceProvider.GetRequiredService<GameMarkupController>();
            //具体逻辑处理
            gameMarkupController.OnPreviewMarkup(isConfirmed);
            return JsonSerializer.Serialize(new { success = true, message = "", data = ""});

        }
        catch (Exception ex)
        {
          logger.LogError(ex, "Start Record Location Advice");
          return JsonSerializer.Serialize(new { success = false, message = "Start Record Location Advice"});
        }
    }
    
    /// <summary>
    /// 获取最后一次截图信息
    /// </summary>
    public string GetLastScreenshotInfo(string data)
    {
        try
        {
            // Reads the controller's LastScreenshot at the moment of the call, with no request
            // parameters involved.
            var gameMarkupController = AppContext.ServiceProvider?.GetRequiredService<GameMarkupController>();
            if (gameMarkupController == null)
            {
                return JsonSerializer.Serialize(new { success = false, message = "GameMarkupController未初始化" });
            }
            // A capture whose files were removed since (its scene deleted) counts as none.
            var screenshot = gameMarkupController.LastScreenshot;
            if (screenshot == null || !System.IO.File.Exists(screenshot.ImagePath))
            {
                return JsonSerializer.Serialize(new { success = false, message = "暂无截图" });
            }
            // Only ImagePath is checked for existence. ThumbnailPath is converted as it stands,
            // and Time is sent as Unix milliseconds.
            var screenshotInfo = new
            {
                image = GameMarkupPathHelper.GetGameMarkupImageWebResource(screenshot.ImagePath),
                thumbnail = GameMarkupPathHelper.GetGameMarkupImageWebResource(screenshot.ThumbnailPath),
                game = screenshot.Game,
                time = screenshot.Time.ToUnixTimeMilliseconds()
            };
            return JsonSerializer.Serialize(new { success = true, message = "", data = screenshotInfo });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "获取最后一次截图信息失败");
            return JsonSerializer.Serialize(new { success = false, message = "获取最后一次截图信息失败" });
        }
    }

}
