using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json.Nodes;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.Shared;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Downloads, installs, switches and removes the Intel AI SDK.
    /// The backend's SDK info (ProductConfig.IntelSdkInfoUrl) is read as a JSON object
    /// {"version": "1.2.0", "url": "https://.../intel-ai-sdk-1.2.0.zip"}: the version offered for
    /// download and the address of its zip, which is unpacked into SdkDirectory.
    /// </summary>
    public class IntelSdkManager
    {
        /// <summary>The sdkStatus codes CheckSdkStatus returns to the page.</summary>
        private enum SdkInstallState
        {
            NotInstalled = 0,
            Downloading = 1,
            Installed = 2,
        }

        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly ILogger<IntelSdkManager> logger;
        private readonly ISettingsService settingsService;
        private readonly IntelGameAssistantLifetime lifetime;
        private readonly object downloadLock = new object();
        private CancellationTokenSource? downloadCts;

        public IntelSdkManager(ILogger<IntelSdkManager> logger, ISettingsService settingsService, IntelGameAssistantLifetime lifetime)
        {
            this.logger = logger;
            this.settingsService = settingsService;
            this.lifetime = lifetime;
        }

        /// <summary>Where the SDK (the Intel AI runtime) is installed.</summary>
        public static string SdkDirectory => Path.Combine(AppContext.DataPath, "IntelSdk");

        /// <summary>
        /// The runtime's scene folder: deployed scenes are handed to the runtime here. It lies
        /// outside SdkDirectory, so an uninstall leaves the deployed scenes the database lists.
        /// </summary>
        public static string SceneDirectory => Path.Combine(AppContext.DataPath, "IntelScenes");

        /// <summary>Holds the installed version; written only after the SDK is fully unpacked.</summary>
        internal static string InstalledVersionFile => Path.Combine(SdkDirectory, "sdk.version");

        /// <summary>
        /// sdkStatus: 0 not installed, 1 downloading, 2 installed; sdkDirectorySize: bytes in
        /// SdkDirectory; downloadVersion: the version the backend offers; installFinished: that
        /// version is the one installed (false while an update is offered).
        /// </summary>
        public async Task<(int sdkStatus, long sdkDirectorySize, string downloadVersion, bool installFinished)> CheckSdkStatus(CancellationToken ctk)
        {
            var info = await BackendClient.GetJsonAsync(ProductConfig.IntelSdkInfoUrl, ctk);
            var downloadVersion = info?["version"]?.ToString() ?? "";
            var installedVersion = File.Exists(InstalledVersionFile) ? (await File.ReadAllTextAsync(InstalledVersionFile, ctk)).Trim() : null;

            var state = installedVersion == null ? SdkInstallState.NotInstalled : SdkInstallState.Installed;
            lock (downloadLock)
            {
                if (downloadCts != null)
                {
                    state = SdkInstallState.Downloading;
                }
            }
            long size = Directory.Exists(SdkDirectory)
                ? new DirectoryInfo(SdkDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
            return ((int)state, size, downloadVersion, installedVersion != null && installedVersion == downloadVersion);
        }

        /// <summary>
        /// Downloads the offered SDK zip (progress 0..90), stops the runtime, unpacks it into
        /// SdkDirectory and writes the installed version (100).
        /// Throws when cancelled by CancelSdkDownloading or when any step fails.
        /// </summary>
        public async Task DownloadSdk(Action<double> progress)
        {
            CancellationTokenSource cts;
            lock (downloadLock)
            {
                if (downloadCts != null)
                {
                    throw new InvalidOperationException("Intel AI SDK 正在下载中");
                }
                cts = downloadCts = new CancellationTokenSource();
            }
            var zipPath = Path.Combine(AppContext.DataPath, "IntelSdk.download.zip");
            try
            {
                var info = await BackendClient.GetJsonAsync(ProductConfig.IntelSdkInfoUrl, cts.Token);
                var version = info?["version"]?.ToString();
                var url = info?["url"]?.ToString();
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url))
                {
                    throw new InvalidOperationException("获取 Intel AI SDK 下载信息失败");
                }
                logger.LogInformation($"开始下载 Intel AI SDK {version}");
                progress(0);
                await DownloadFile(url, zipPath, p => progress(p * 0.9), cts.Token);

                lifetime.Stop();
                if (File.Exists(InstalledVersionFile))
                {
                    File.Delete(InstalledVersionFile);
                }
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, SdkDirectory, true), cts.Token);
                await File.WriteAllTextAsync(InstalledVersionFile, version, CancellationToken.None);
                progress(100);
                logger.LogInformation($"Intel AI SDK {version} 安装完成");
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                throw new OperationCanceledException("Intel AI SDK 下载已取消");
            }
            finally
            {
                lock (downloadLock)
                {
                    downloadCts = null;
                }
                cts.Dispose();
                File.Delete(zipPath);
            }
            if (settingsService.SettingInfo.IntelSdkEnabled)
            {
                _ = lifetime.Start();
            }
        }

        /// <summary>Cancels a running DownloadSdk; nothing happens when none runs.</summary>
        public void CancelSdkDownloading()
        {
            lock (downloadLock)
            {
                downloadCts?.Cancel();
            }
        }

        /// <summary>
        /// Saves the enabled state as the setting "intelSdkEnabled"; the caller publishes
        /// IntelSdkEnabledChangeEvent, on which the lifetime starts or stops the runtime.
        /// </summary>
        public async Task<bool> ToggleIntelEnabledState(bool enabled)
        {
            try
            {
                await settingsService.SetSettingInfoByKey("intelSdkEnabled", JsonValue.Create(enabled));
                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "保存 Intel AI SDK 开关失败");
                return false;
            }
        }

        /// <summary>
        /// Stops the runtime, cancels a running SDK download, then deletes SdkDirectory and the
        /// installed scene data packages; the deployed scenes stay.
        /// </summary>
        public async Task DeleteSdkAndData()
        {
            CancelSdkDownloading();
            lifetime.Stop();
            await Task.Run(() =>
            {
                foreach (var directory in new[] { SdkDirectory, IntelGameAssistantController.ScenePackageDirectory })
                {
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, true);
                    }
                }
            });
            logger.LogInformation("Intel AI SDK 已卸载");
        }

        /// <summary>
        /// Downloads an address into a file, reporting 0..100 as the bytes arrive (when the server
        /// gives the length).
        /// </summary>
        internal static async Task DownloadFile(string url, string filePath, Action<double> progress, CancellationToken ctk)
        {
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ctk);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(ctk);
            await using var target = File.Create(filePath);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ctk)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ctk);
                received += read;
                if (total > 0)
                {
                    progress(received * 100.0 / total);
                }
            }
        }
    }
}
