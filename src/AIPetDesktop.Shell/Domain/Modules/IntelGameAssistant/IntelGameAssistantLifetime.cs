using System.Diagnostics;
using System.IO;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.EventBus;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prism.Events;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// Starts and watches the Intel AI runtime: the vendor program IntelAiRuntime.exe at the root
    /// of IntelSdkManager.SdkDirectory, started (working folder SdkDirectory) as
    /// IntelAiRuntime.exe --appid &lt;ProductConfig.IntelAppId&gt; --scenes &lt;SceneDirectory&gt;
    /// --packages &lt;scene data package folder&gt; --ready-file &lt;SdkDirectory\runtime.ready&gt;.
    /// "Starting": the process started here runs and the ready file is missing; "ready": it runs
    /// and the runtime has written the ready file (it does so once it has accepted the app id).
    /// The runtime follows the setting intelSdkEnabled (at start and on IntelSdkEnabledChangeEvent),
    /// is started on demand by the deploy and share handlers, and stops with the program.
    /// </summary>
    public class IntelGameAssistantLifetime
    {
        private const string RuntimeExecutable = "IntelAiRuntime.exe";
        private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(60);

        private readonly ILogger<IntelGameAssistantLifetime> logger;
        private readonly object processLock = new object();
        private Process? runtimeProcess;

        public IntelGameAssistantLifetime(ILogger<IntelGameAssistantLifetime> logger, IEventAggregator eventAggregator,
            ISettingsService settingsService, IHostApplicationLifetime hostLifetime)
        {
            this.logger = logger;
            eventAggregator.GetEvent<IntelSdkEnabledChangeEvent>().Subscribe(OnIntelSdkEnabledChanged);
            hostLifetime.ApplicationStopping.Register(Stop);
            if (settingsService.SettingInfo.IntelSdkEnabled)
            {
                _ = Start();
            }
        }

        /// <summary>The last Start(): completes when the runtime is ready, has exited or timed out.</summary>
        public Task? StartTsk { get; private set; }

        private static string RuntimePath => Path.Combine(IntelSdkManager.SdkDirectory, RuntimeExecutable);

        private static string ReadyFile => Path.Combine(IntelSdkManager.SdkDirectory, "runtime.ready");

        public IntelSdkErrorStatus CheckSdkStatus()
        {
            if (!File.Exists(IntelSdkManager.InstalledVersionFile) || !File.Exists(RuntimePath))
            {
                return IntelSdkErrorStatus.NotInstalled;
            }
            lock (processLock)
            {
                if (runtimeProcess == null || runtimeProcess.HasExited)
                {
                    return IntelSdkErrorStatus.InstalledButNotRunning;
                }
            }
            return File.Exists(ReadyFile) ? IntelSdkErrorStatus.Ready : IntelSdkErrorStatus.IntelSdkStarting;
        }

        /// <summary>
        /// Launches the runtime unless it runs and waits until it is ready, exits or ReadyTimeout
        /// passes; a second call meanwhile gets the same task. Failures are logged, not thrown:
        /// callers read CheckSdkStatus afterwards.
        /// </summary>
        public Task Start()
        {
            lock (processLock)
            {
                if (StartTsk is not { IsCompleted: false })
                {
                    StartTsk = StartAndWaitReady();
                }
                return StartTsk;
            }
        }

        /// <summary>Kills the runtime started here (and its child processes).</summary>
        public void Stop()
        {
            lock (processLock)
            {
                if (runtimeProcess != null && !runtimeProcess.HasExited)
                {
                    runtimeProcess.Kill(true);
                    runtimeProcess.WaitForExit(5000);
                    logger.LogInformation("Intel AI SDK 已停止");
                }
                runtimeProcess = null;
                if (File.Exists(ReadyFile))
                {
                    File.Delete(ReadyFile);
                }
            }
        }

        private async Task StartAndWaitReady()
        {
            try
            {
                Process process;
                lock (processLock)
                {
                    if (CheckSdkStatus() == IntelSdkErrorStatus.NotInstalled)
                    {
                        logger.LogWarning("Intel AI SDK 未安装，无法启动");
                        return;
                    }
                    if (runtimeProcess == null || runtimeProcess.HasExited)
                    {
                        if (File.Exists(ReadyFile))
                        {
                            File.Delete(ReadyFile);
                        }
                        var startInfo = new ProcessStartInfo(RuntimePath)
                        {
                            WorkingDirectory = IntelSdkManager.SdkDirectory,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        };
                        startInfo.ArgumentList.Add("--appid");
                        startInfo.ArgumentList.Add(ProductConfig.IntelAppId);
                        startInfo.ArgumentList.Add("--scenes");
                        startInfo.ArgumentList.Add(IntelSdkManager.SceneDirectory);
                        startInfo.ArgumentList.Add("--packages");
                        startInfo.ArgumentList.Add(IntelGameAssistantController.ScenePackageDirectory);
                        startInfo.ArgumentList.Add("--ready-file");
                        startInfo.ArgumentList.Add(ReadyFile);
                        runtimeProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("Intel AI SDK 进程未能启动");
                        logger.LogInformation($"Intel AI SDK 启动中, pid {runtimeProcess.Id}");
                    }
                    process = runtimeProcess;
                }

                var deadline = DateTime.Now + ReadyTimeout;
                while (!process.HasExited && !File.Exists(ReadyFile) && DateTime.Now < deadline)
                {
                    await Task.Delay(500);
                }
                if (process.HasExited)
                {
                    logger.LogWarning($"Intel AI SDK 进程已退出, 退出码 {process.ExitCode}");
                }
                else
                {
                    logger.LogInformation(File.Exists(ReadyFile) ? "Intel AI SDK 已就绪" : "Intel AI SDK 启动超时");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "启动 Intel AI SDK 失败");
            }
        }

        /// <summary>The toggle (ToggleIntelSdk) starts or stops the runtime.</summary>
        private void OnIntelSdkEnabledChanged(bool enabled)
        {
            if (enabled)
            {
                _ = Start();
            }
            else
            {
                Stop();
            }
        }
    }
}
