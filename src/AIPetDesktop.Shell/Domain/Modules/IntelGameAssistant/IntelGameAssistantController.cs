/*
 * Lists the backend's scene data packages, queues chosen ones for download and installs or removes
 * them, and reports whether the processor is an Intel Core Ultra. HandleScenesCloudData fetches
 * the list into packageCatalog, and AddDownloadGameList only queues names found there. A single
 * background loop, RunPackageQueue, takes queued packages one at a time and hands each to
 * DownloadPackage, which unpacks the zip and writes package.version last. The catalog, queue,
 * current package, its cancellation source and the worker task are shared state, guarded by
 * packageLock.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game assistant: the processor check and the scene data packages (the scenes are in
    /// IntelGameAssistantController.Scenes.cs).
    /// The backend's package list (ProductConfig.IntelScenePackagesUrl) is read as a JSON array of
    /// objects {"name": "lol", "version": "1.0.2", "url": "https://.../lol-1.0.2.zip", "size": 1024, ...}:
    /// name is the gameStorageName the pages send back, url the zip unpacked into
    /// ScenePackageDirectory\name; the other fields go to the page as they are.
    /// </summary>
    public partial class IntelGameAssistantController
    {
        /// <summary>
        /// Name is both the dictionary key and the install folder, Version is written to
        /// package.version, and Url is the zip to download.
        /// </summary>
        private record ScenePackage(string Name, string Version, string Url);

        /// <summary>
        /// The registry is read once, on first use, and the result is kept for the process.
        /// </summary>
        private static readonly Lazy<bool> IsIntelUltraCpu = new Lazy<bool>(ReadIsIntelUltraCpu);

        private readonly object packageLock = new object();
        /// <summary>
        /// Replaced as a whole on each list fetch, so a package dropped from the backend's list can
        /// no longer be queued.
        /// </summary>
        private Dictionary<string, ScenePackage> packageCatalog = new Dictionary<string, ScenePackage>();
        private readonly List<ScenePackage> packageQueue = new List<ScenePackage>();
        private ScenePackage? downloadingPackage;
        private double downloadingProgress;
        private CancellationTokenSource? packageDownloadCts;
        /// <summary>
        /// Non-null while a worker loop runs; the loop sets it back to null itself, under the lock,
        /// when the queue is empty.
        /// </summary>
        private Task? packageWorker;

        /// <summary>Where the scene data packages are installed, one folder per package name.</summary>
        public static string ScenePackageDirectory => Path.Combine(AppContext.DataPath, "IntelScenePackages");

        private static ILogger Logger => AppContext.ServiceProvider.GetRequiredService<ILogger<IntelGameAssistantController>>();

        /// <summary>True on an Intel Core Ultra processor, from the name Windows reports.</summary>
        public bool IsSupportedIntelUltraCPU => IsIntelUltraCpu.Value;

        /// <summary>
        /// The backend's package list, each package with "state" (notInstalled, queued,
        /// downloading, installed) and "progress" (0..100 while downloading).
        /// </summary>
        public async Task<object> HandleScenesCloudData()
        {
            // A reply that is not a JSON array becomes null here and throws. The network call runs
            // before the lock is taken.
            var list = await BackendClient.GetJsonAsync(ProductConfig.IntelScenePackagesUrl) as JsonArray
                ?? throw new InvalidOperationException("数据包列表格式错误");
            var catalog = new Dictionary<string, ScenePackage>();
            var result = new JsonArray();
            lock (packageLock)
            {
                foreach (var item in list.OfType<JsonObject>())
                {
                    var name = item["name"]?.ToString();
                    var url = item["url"]?.ToString();
                    // Entries without a name or url are left out of both the catalog and the page
                    // list.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url))
                    {
                        continue;
                    }
                    // With duplicate names the later entry wins in the catalog, but both entries
                    // still go to the page.
                    catalog[name] = new ScenePackage(name, item["version"]?.ToString() ?? "", url);
                    var entry = (JsonObject)item.DeepClone();
                    // Precedence is downloading, then queued, then installed; an installed package
                    // queued again for reinstall shows as queued.
                    entry["state"] = downloadingPackage?.Name == name ? "downloading"
                        : packageQueue.Any(p => p.Name == name) ? "queued"
                        : IsPackageInstalled(name) ? "installed" : "notInstalled";
                    // Only the running download reports progress, for example 42.6 is rounded to
                    // 43; every other entry gets 0.
                    entry["progress"] = downloadingPackage?.Name == name ? Math.Round(downloadingProgress) : 0;
                    result.Add(entry);
                }
                packageCatalog = catalog;
            }
            return result;
        }

        /// <summary>Queues a package of the last fetched list; one package downloads at a time.</summary>
        public (bool flag, string data) AddDownloadGameList(string gameStorageName)
        {
            lock (packageLock)
            {
                if (!packageCatalog.TryGetValue(gameStorageName, out var package))
                {
                    return (false, "未找到该数据包，请刷新列表");
                }
                // An already installed package is still accepted here, so queuing it again
                // reinstalls it.
                if (downloadingPackage?.Name == gameStorageName || packageQueue.Any(p => p.Name == gameStorageName))
                {
                    return (false, "数据包已在下载队列中");
                }
                packageQueue.Add(package);
                // Starts a worker only if none is running. Doing this inside the lock keeps it
                // from racing with the worker clearing the field as it exits.
                packageWorker ??= Task.Run(RunPackageQueue);
                return (true, "已加入下载队列");
            }
        }

        /// <summary>Deletes an installed package that is not being downloaded.</summary>
        public (bool flag, string data) AddUninstallGameList(string gameStorageName)
        {
            // Rejects names with directory separators and the names "." and "..", so the delete
            // below stays within one child folder of ScenePackageDirectory.
            if (Path.GetFileName(gameStorageName) != gameStorageName || gameStorageName is "." or "..")
            {
                return (false, "参数错误");
            }
            lock (packageLock)
            {
                if (downloadingPackage?.Name == gameStorageName || packageQueue.Any(p => p.Name == gameStorageName))
                {
                    return (false, "数据包正在下载，请先取消下载");
                }
                if (!IsPackageInstalled(gameStorageName))
                {
                    return (false, "数据包未安装");
                }
                Directory.Delete(Path.Combine(ScenePackageDirectory, gameStorageName), true);
            }
            Logger.LogInformation($"数据包 {gameStorageName} 已卸载");
            return (true, "");
        }

        /// <summary>Takes a package off the queue or cancels its running download.</summary>
        public (bool flag, string data) CancelDownloadGameList(string gameStorageName)
        {
            lock (packageLock)
            {
                // Queued entries are removed first; RemoveAll returns how many matched.
                if (packageQueue.RemoveAll(p => p.Name == gameStorageName) > 0)
                {
                    return (true, "");
                }
                if (downloadingPackage?.Name == gameStorageName)
                {
                    // Cancel only signals the download. The package shows as downloading until the
                    // worker's finally block clears it.
                    packageDownloadCts?.Cancel();
                    return (true, "");
                }
            }
            return (false, "数据包不在下载队列中");
        }

        /// <summary>
        /// package.version is written only after a full unpack, so an interrupted install does not
        /// count as installed.
        /// </summary>
        private static bool IsPackageInstalled(string name) => File.Exists(Path.Combine(ScenePackageDirectory, name, "package.version"));

        /// <summary>Downloads the queued packages one after another until the queue is empty.</summary>
        private async Task RunPackageQueue()
        {
            while (true)
            {
                ScenePackage package;
                CancellationTokenSource cts;
                lock (packageLock)
                {
                    if (packageQueue.Count == 0)
                    {
                        packageWorker = null;
                        return;
                    }
                    package = packageQueue[0];
                    packageQueue.RemoveAt(0);
                    downloadingPackage = package;
                    downloadingProgress = 0;
                    // Each package gets its own source, stored for CancelDownloadGameList; the
                    // local copy is what gets disposed.
                    cts = packageDownloadCts = new CancellationTokenSource();
                }
                try
                {
                    await DownloadPackage(package, cts.Token);
                    Logger.LogInformation($"数据包 {package.Name} {package.Version} 安装完成");
                }
                catch (Exception ex)
                {
                    // A failure or cancellation is only logged, and the loop goes on to the next
                    // queued package.
                    Logger.LogError(ex, $"数据包 {package.Name} 下载安装失败");
                }
                finally
                {
                    lock (packageLock)
                    {
                        // The fields are cleared under the lock before Dispose, so a cancel
                        // request can never reach a disposed source.
                        downloadingPackage = null;
                        packageDownloadCts = null;
                    }
                    cts.Dispose();
                }
            }
        }

        /// <summary>Downloads the package zip and unpacks it over its folder, then marks its version.</summary>
        private async Task DownloadPackage(ScenePackage package, CancellationToken ctk)
        {
            Directory.CreateDirectory(ScenePackageDirectory);
            var zipPath = Path.Combine(ScenePackageDirectory, package.Name + ".download.zip");
            var packageDirectory = Path.Combine(ScenePackageDirectory, package.Name);
            try
            {
                await IntelSdkManager.DownloadFile(package.Url, zipPath, p => downloadingProgress = p, ctk);
                // If a cancel arrives after the download finishes, this stops before the previous
                // install is deleted, so that install survives.
                ctk.ThrowIfCancellationRequested();
                if (Directory.Exists(packageDirectory))
                {
                    // The old folder is removed first, because ExtractToDirectory throws when a
                    // file it would write already exists.
                    Directory.Delete(packageDirectory, true);
                }
                ZipFile.ExtractToDirectory(zipPath, packageDirectory);
                // Uses CancellationToken.None so a late cancel cannot leave an unpacked folder
                // without its version mark.
                await File.WriteAllTextAsync(Path.Combine(packageDirectory, "package.version"), package.Version, CancellationToken.None);
            }
            finally
            {
                // The temporary zip is removed after success, failure or cancellation alike.
                File.Delete(zipPath);
            }
        }

        private static bool ReadIsIntelUltraCpu()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            // Only the first processor's key is read. A missing key or value gives "", which
            // yields false.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // e.g. "Intel(R) Core(TM) Ultra 7 155H"
            var name = key?.GetValue("ProcessorNameString") as string ?? "";
            // Both words are matched case-insensitively anywhere in the name, so "Intel(R)
            // Core(TM) Ultra 7 155H" yields true.
            return name.Contains("Intel", StringComparison.OrdinalIgnoreCase) && name.Contains("Ultra", StringComparison.OrdinalIgnoreCase);
        }
    }
}
