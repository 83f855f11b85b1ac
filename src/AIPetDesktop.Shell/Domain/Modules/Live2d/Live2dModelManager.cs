using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using AIPetDesktop.Infrastructure.Lock;
using Microsoft.Extensions.Logging;

namespace AIPetDesktop.Domain.Modules.Live2d
{
    /// <summary>
    /// Fetches and unpacks the pet's Live2D models.
    /// </summary>
    public class Live2dModelManager
    {
        /// <summary>The file of an unpacked package that the pages load.</summary>
        private const string ModelFilePattern = "*.model3.json";

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>One model change at a time, so two requests never unpack into the same folder.</summary>
        private readonly SemaphoreLock _lock = new SemaphoreLock();

        private readonly ILogger<Live2dModelManager> _logger;

        public Live2dModelManager(ILogger<Live2dModelManager> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The folder of the unpacked model packages, one sub-folder per package MD5; it lies in
        /// the web folder, so the pages load the models from their own host.
        /// </summary>
        private static string ModelsDirectory => Path.Combine(Shell.Controls.WebWindow.WebWindowBase.WebRoot, "Live2dModels");

        /// <summary>
        /// Downloads the model package (a zip) from the url, checks it against the MD5, unpacks it
        /// under the web folder and gives the path of its model file (*.model3.json). A package
        /// already unpacked with that MD5 is used without downloading. On failure IsSuccess is
        /// false and error tells why.
        /// </summary>
        public async Task<(bool IsSuccess, string modelPath, string error)> ChangeModel(string url, string md5)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return (false, "", "模型资源地址为空");
            }
            // The MD5 names the package's folder, so only 32 hex digits are taken.
            md5 = md5?.Trim().ToLowerInvariant() ?? "";
            if (md5.Length != 32 || !md5.All(Uri.IsHexDigit))
            {
                return (false, "", "模型资源MD5无效");
            }

            using (await _lock.LockAsync())
            {
                var modelDirectory = Path.Combine(ModelsDirectory, md5);
                var existing = FindModelFile(modelDirectory);
                if (existing != null)
                {
                    return (true, existing, "");
                }

                Directory.CreateDirectory(ModelsDirectory);
                var packagePath = modelDirectory + ".zip";
                var unpackDirectory = modelDirectory + ".unpacking";
                try
                {
                    try
                    {
                        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        if (!response.IsSuccessStatusCode)
                        {
                            return (false, "", $"模型下载失败: HTTP {(int)response.StatusCode}");
                        }
                        using var file = new FileStream(packagePath, FileMode.Create, FileAccess.Write);
                        await response.Content.CopyToAsync(file);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                    {
                        _logger.LogError(ex, "模型下载失败 {0}", url);
                        return (false, "", $"模型下载失败: {ex.Message}");
                    }

                    string actualMd5;
                    using (var file = File.OpenRead(packagePath))
                    {
                        actualMd5 = Convert.ToHexString(await MD5.HashDataAsync(file)).ToLowerInvariant();
                    }
                    if (actualMd5 != md5)
                    {
                        _logger.LogWarning("模型MD5校验失败 {0}: 期望 {1}, 实际 {2}", url, md5, actualMd5);
                        return (false, "", "模型文件MD5校验失败");
                    }

                    // Unpacked into a side folder first and moved into place only when complete,
                    // so a half unpacked package is never taken for a ready one.
                    if (Directory.Exists(unpackDirectory))
                    {
                        Directory.Delete(unpackDirectory, true);
                    }
                    ZipFile.ExtractToDirectory(packagePath, unpackDirectory);
                    if (FindModelFile(unpackDirectory) == null)
                    {
                        Directory.Delete(unpackDirectory, true);
                        return (false, "", "模型资源包中没有模型文件");
                    }
                    if (Directory.Exists(modelDirectory))
                    {
                        Directory.Delete(modelDirectory, true);
                    }
                    Directory.Move(unpackDirectory, modelDirectory);
                    _logger.LogInformation("模型已解压 {0}", modelDirectory);
                    return (true, FindModelFile(modelDirectory)!, "");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "模型更新失败 {0}", url);
                    return (false, "", $"模型更新失败: {ex.Message}");
                }
                finally
                {
                    File.Delete(packagePath);
                }
            }
        }

        /// <summary>The first model file in the folder or below it; null when there is none.</summary>
        private static string? FindModelFile(string directory)
        {
            return Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory, ModelFilePattern, SearchOption.AllDirectories).OrderBy(p => p.Length).FirstOrDefault()
                : null;
        }
    }
}
