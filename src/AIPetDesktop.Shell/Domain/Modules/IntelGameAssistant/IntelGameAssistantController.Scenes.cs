using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using AIPetDesktop.Infrastructure.CloudObjectStorage;
using AIPetDesktop.Infrastructure.Device;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game assistant's marked-up scenes: details, drafts, deletion, sharing and deployment.
    /// A deployed scene is handed to the Intel runtime as the folder
    /// <c>IntelSdkManager.SceneDirectory/{id}</c> holding <c>scene.png</c> (the capture) and
    /// <c>scene.json</c> (id, game, name, description, image, create_time, update_time). A shared
    /// scene is uploaded as the same two files under <c>game-markup/{device id}/{id}/</c>.
    /// </summary>
    public partial class IntelGameAssistantController
    {
        private const string MarkupImageFile = "scene.png";
        private const string MarkupDataFile = "scene.json";

        /// <summary>
        /// A scene with its images as web addresses; throws when there is no such scene.
        /// </summary>
        public Task<object> GetGameSceneOverviewDetailFromDb(long id)
        {
            return Task.Run<object>(() =>
            {
                var scene = IntelGameAssistantDbRepository.GetSceneDetail(id) ?? throw new KeyNotFoundException($"标注{id}不存在");
                scene.GamePic = GameMarkupPathHelper.GetGameMarkupImageWebResource(scene.GamePic);
                scene.GamePicThumbnail = GameMarkupPathHelper.GetGameMarkupImageWebResource(scene.GamePicThumbnail);
                return scene;
            });
        }

        /// <summary>
        /// Takes the scenes back from the Intel runtime and marks them drafts. Missing ids are
        /// reported; the others are still changed.
        /// </summary>
        public Task<(bool success, string error)> BackToDraft(List<long> ids)
        {
            return Task.Run(() =>
            {
                var missing = new List<long>();
                foreach (var id in ids)
                {
                    if (IntelGameAssistantDbRepository.GetSceneDetail(id) == null)
                    {
                        missing.Add(id);
                        continue;
                    }
                    RemoveMarkupSceneFromRuntime(id);
                    IntelGameAssistantDbRepository.UpdateState(id, GameSceneState.Draft);
                }
                return missing.Count == 0 ? (true, "") : (false, $"标注不存在: {string.Join(",", missing)}");
            });
        }

        /// <summary>
        /// Deletes a scene: its copy in the Intel runtime, its row and its image files.
        /// </summary>
        public Task<(bool success, string error)> DeleteGameSceneByDb(long id)
        {
            return Task.Run(() =>
            {
                var scene = IntelGameAssistantDbRepository.GetSceneDetail(id);
                if (scene == null)
                {
                    return (false, $"标注{id}不存在");
                }
                RemoveMarkupSceneFromRuntime(id);
                IntelGameAssistantDbRepository.DeleteScene(id);
                GameMarkupPathHelper.DeleteImages(scene.GamePic, scene.GamePicThumbnail);
                return (true, "");
            });
        }

        /// <summary>
        /// Saves the name and the description the page edited; a deployed scene's copy in the
        /// Intel runtime is rewritten with them.
        /// </summary>
        public Task<(bool success, string error)> ModifyGameSceneDetailInfoByDB(GameSceneDetailInfo detailInfo)
        {
            return Task.Run(() =>
            {
                if (detailInfo == null)
                {
                    return (false, "参数错误");
                }
                if (!IntelGameAssistantDbRepository.UpdateSceneInfo(detailInfo.Id, detailInfo.Name ?? "", detailInfo.Description ?? ""))
                {
                    return (false, $"标注{detailInfo.Id}不存在");
                }
                if (Directory.Exists(GetMarkupRuntimeDirectory(detailInfo.Id)))
                {
                    WriteMarkupSceneToRuntime(IntelGameAssistantDbRepository.GetSceneDetail(detailInfo.Id)!);
                }
                return (true, "");
            });
        }

        /// <summary>
        /// Uploads each scene's image and data to the cloud storage and marks it shared; yields
        /// the progress 1..100 after each scene. Throws on the first scene that fails.
        /// </summary>
        public async IAsyncEnumerable<int> ShareMarkupToCloud(List<long> ids)
        {
            var scenes = await Task.Run(() => LoadMarkupScenes(ids));
            var storager = AppContext.ServiceProvider.GetRequiredService<CloudObjectStorager>();
            var deviceId = DeviceInfoManager.GetNativeDeviceId();
            for (int i = 0; i < scenes.Count; i++)
            {
                var scene = scenes[i];
                var prefix = $"game-markup/{deviceId}/{scene.Id}/";
                using (var image = File.OpenRead(scene.GamePic))
                {
                    await UploadMarkupFile(storager, prefix + MarkupImageFile, image);
                }
                using (var data = new MemoryStream(Encoding.UTF8.GetBytes(BuildMarkupSceneData(scene))))
                {
                    await UploadMarkupFile(storager, prefix + MarkupDataFile, data);
                }
                IntelGameAssistantDbRepository.UpdateState(scene.Id, GameSceneState.Shared);
                Logger.LogInformation("标注{0}已分享", scene.Id);
                yield return (i + 1) * 100 / scenes.Count;
            }
        }

        /// <summary>
        /// Hands the scenes to the Intel runtime and marks drafts
        /// deployed; with needShare they are shared afterwards. Yields the progress up to 100
        /// (deploying fills the first half when sharing follows).
        /// </summary>
        public async IAsyncEnumerable<int> Build(List<long> ids, bool needShare)
        {
            var scenes = await Task.Run(() => LoadMarkupScenes(ids));
            var deploySpan = needShare ? 50 : 100;
            for (int i = 0; i < scenes.Count; i++)
            {
                var scene = scenes[i];
                await Task.Run(() =>
                {
                    WriteMarkupSceneToRuntime(scene);
                    IntelGameAssistantDbRepository.UpdateState(scene.Id, GameSceneState.Deployed, GameSceneState.Draft);
                });
                Logger.LogInformation("标注{0}已部署", scene.Id);
                yield return (i + 1) * deploySpan / scenes.Count;
            }
            if (needShare)
            {
                await foreach (var progress in ShareMarkupToCloud(scenes.Select(s => s.Id).ToList()))
                {
                    yield return deploySpan + progress * (100 - deploySpan) / 100;
                }
            }
        }

        /// <summary>
        /// The scenes with the ids; throws when none is left or one is missing.
        /// </summary>
        private static List<GameSceneDetailInfo> LoadMarkupScenes(List<long> ids)
        {
            var scenes = IntelGameAssistantDbRepository.GetSceneDetails(ids.Distinct().ToList());
            if (scenes.Count == 0)
            {
                throw new Exception("没有可处理的标注");
            }
            var missing = ids.Except(scenes.Select(s => s.Id)).ToList();
            if (missing.Count > 0)
            {
                throw new Exception($"标注不存在: {string.Join(",", missing)}");
            }
            return scenes;
        }

        /// <summary>
        /// Uploads one file; a failed upload throws, and the storage is reset so that the next
        /// share fetches the credentials again.
        /// </summary>
        private static async Task UploadMarkupFile(CloudObjectStorager storager, string key, Stream content)
        {
            var output = await storager.UploadAsync(key, content, CancellationToken.None, callerFuncName: "ShareMarkup");
            if (output == null)
            {
                storager.Dispose();
                throw new Exception("上传标注失败，请稍后重试");
            }
        }

        private static string GetMarkupRuntimeDirectory(long id) => Path.Combine(IntelSdkManager.SceneDirectory, id.ToString());

        /// <summary>The scene's data file as the runtime and the cloud get it.</summary>
        private static string BuildMarkupSceneData(GameSceneDetailInfo scene)
        {
            return JsonSerializer.Serialize(new
            {
                id = scene.Id,
                game = scene.Game,
                name = scene.Name,
                description = scene.Description,
                image = MarkupImageFile,
                create_time = scene.CreateTime,
                update_time = scene.UpdateTime,
            });
        }

        /// <summary>Writes (or rewrites) the scene's folder in the runtime's scene folder.</summary>
        private static void WriteMarkupSceneToRuntime(GameSceneDetailInfo scene)
        {
            if (!File.Exists(scene.GamePic))
            {
                throw new FileNotFoundException($"标注{scene.Id}的图片不存在", scene.GamePic);
            }
            var directory = Directory.CreateDirectory(GetMarkupRuntimeDirectory(scene.Id)).FullName;
            File.Copy(scene.GamePic, Path.Combine(directory, MarkupImageFile), true);
            File.WriteAllText(Path.Combine(directory, MarkupDataFile), BuildMarkupSceneData(scene));
        }

        private static void RemoveMarkupSceneFromRuntime(long id)
        {
            var directory = GetMarkupRuntimeDirectory(id);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
