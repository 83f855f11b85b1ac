/*
 * Starts the WPF program. It builds a generic host, loads the product config, logs to daily files
 * through NLog, registers the services as singletons and starts the host. It then resolves the
 * services that must run from the start, applies the saved settings and opens the index window as
 * MainWindow. Window requests from other code arrive as Prism events and are moved to the UI
 * thread. A host that stops by itself shuts the application down, and OnExit stops and disposes
 * the host synchronously.
 */
using System.IO;
using System.Windows;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Domain.EventBus;
using AIPetDesktop.Domain.Jobs.AppScreenShare;
using AIPetDesktop.Domain.Jobs.VisibleApplication;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Modules.CloudStorage;
using AIPetDesktop.Domain.Modules.GameLibrary;
using AIPetDesktop.Domain.Modules.IntelGameAssistant;
using AIPetDesktop.Domain.Modules.Live2d;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure.CloudObjectStorage;
using AIPetDesktop.Infrastructure.DataReport;
using AIPetDesktop.Shell.WebInterop;
using AIPetDesktop.Shell.WindowManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using Prism.Events;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Shell
{
    /// <summary>
    /// The start of the program: the host with its services, then the index window.
    /// </summary>
    public partial class App : Application
    {
        private IHost? _host;

        /// <summary>
        /// OnStartup returns void, so this override is async void: WPF continues as soon as the
        /// first await yields, and the remaining steps run later on the UI thread.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
            {
                Args = e.Args,
                ContentRootPath = System.AppContext.BaseDirectory,
            });
            // The config is loaded before anything reads ProductConfig, including the
            // MessageWindow target set on the next line.
            ProductConfig.Load(builder.Configuration);
            Infrastructure.IPC.MessageWindow.TargetWindowName = ProductConfig.PartnerHostWindowName;

            var logConfig = new NLog.Config.LoggingConfiguration();
            // Logs Info through Fatal into one file per day under DataPath/logs. ${shortdate}
            // names each file, and reading DataPath creates the data folder.
            logConfig.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new NLog.Targets.FileTarget("file")
            {
                FileName = Path.Combine(AppContext.DataPath, "logs", "${shortdate}.log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
            });
            // Removes the host's default logging providers, so log output goes only to the NLog
            // file target.
            builder.Logging.ClearProviders();
            builder.Logging.AddNLog(logConfig);

            var services = builder.Services;
            services.AddSingleton<IEventAggregator, EventAggregator>();
            services.AddSingleton<WebRequestHandler>();
            services.AddSingleton<IWebInterop, WebRquestDispatcher>();
            services.AddSingleton<PetWindowManager>();
            services.AddSingleton<ISettingsService, SettingsService>();
            // A factory is needed because the reporter is registered under IDataReporter and takes
            // a logger of its own closed type from the container.
            services.AddSingleton<IDataReporter>(sp => new SensorsDataReporter<AppContext>(sp.GetRequiredService<ILogger<SensorsDataReporter<AppContext>>>()));
            services.AddSingleton<IntelGameAssistantController>();
            services.AddSingleton<IntelGameAssistantLifetime>();
            services.AddSingleton<IntelSdkManager>();
            services.AddSingleton<GameMarkupController>();
            services.AddSingleton<AppScreenSharePermissionManager>();
            services.AddSingleton<VisibleApplicationMonitor>();
            services.AddSingleton<GameLibraryExport>();
            services.AddSingleton<Live2dModelManager>();
            services.AddSingleton<ICloudObjectStorageConfigProvider, CloudObjectStorageConfigProvider>();
            services.AddSingleton<CloudObjectStorager>();

            _host = builder.Build();
            // The dispatcher subscribes through this provider in its constructor, so it is set
            // before anything resolves the dispatcher.
            AppContext.ServiceProvider = _host.Services;
            // The continuation after this await runs on the UI thread, because WPF's
            // synchronization context is captured.
            await _host.StartAsync();

            var lifetime = _host.Services.GetRequiredService<IHostApplicationLifetime>();
            // When the host stops, for example through StopApplication, the WPF application is
            // shut down on the UI thread, since the stopping callback may run on another thread.
            lifetime.ApplicationStopping.Register(() => Dispatcher.InvokeAsync(() => Shutdown()));
            SubscribeWindowEvents(_host.Services.GetRequiredService<IEventAggregator>());
            // Made here so that it subscribes to IntelSdkEnabledChangeEvent (and starts the Intel AI runtime when enabled).
            _host.Services.GetRequiredService<IntelGameAssistantLifetime>();
            // Made here so that it follows the foreground application from the start.
            _host.Services.GetRequiredService<VisibleApplicationMonitor>();
            // The saved language and theme apply from the start, as setSettingInfo applies them.
            var settingInfo = _host.Services.GetRequiredService<ISettingsService>().SettingInfo;
            // "zh-CN" gives "zh". A null Language leaves UserState.Language null.
            UserState.Language = settingInfo.Language?.Split('-')[0];
            // SetBasicTheme gets true only for exactly "dark"; any other value, or null, gives
            // false.
            Controls.BasicTheme.SetBasicTheme(settingInfo.ThemeMode == "dark");

            var indexWindow = await WindowManager.Instance.TryCreateDefaultWindow(WindowType.IndexWindow);
            if (indexWindow == null)
            {
                // Exits with code 1 when the index window has no config or could not be created.
                Shutdown(1);
                return;
            }
            MainWindow = indexWindow;
            indexWindow.Show();
        }

        /// <summary>
        /// The windows that handlers ask for through events.
        /// </summary>
        private void SubscribeWindowEvents(IEventAggregator eventAggregator)
        {
            // The handlers run on the publisher's thread, so each one queues the work on the UI
            // dispatcher. These subscriptions last for the whole run.
            eventAggregator.GetEvent<OpenPerformanceWindowEvent>().Subscribe(() => Dispatcher.InvokeAsync(() => OpenWindow(WindowType.Performance, null)));
            // The payload is the page URL. The ZenreViaActivity config has an empty URL of its
            // own, so the page always comes from here.
            eventAggregator.GetEvent<OpenHomeWindowEvent>().Subscribe(url => Dispatcher.InvokeAsync(() => OpenWindow(WindowType.ZenreViaActivity, url)));
        }

        /// <summary>
        /// Brings the open window of the type to the front (on the given page), or opens it.
        /// </summary>
        private static async Task OpenWindow(WindowType windowType, string? url)
        {
            var window = WindowManager.Instance.GetActiveWindow(windowType);
            if (window == null)
            {
                // Every call gives a fresh config, so the URL change below does not affect later
                // windows of this type.
                var config = WindowManager.GetDefaultConfig(windowType);
                if (config == null)
                {
                    return;
                }
                config.Url = url ?? config.Url;
                window = await WindowManager.Instance.TryCreateWindow(config);
                // A window that failed to create is null, and the method then does nothing.
                window?.Show();
            }
            else if (url != null && window is Controls.WebWindow.WebWindowBase webWindow)
            {
                // An open web window is only navigated to the new page; its size and other
                // settings stay as they are.
                webWindow.Source = url;
            }
            window?.BringToFront();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_host != null)
            {
                // OnExit cannot await, so it blocks until the host's services have stopped and
                // only then disposes the host.
                _host.StopAsync().GetAwaiter().GetResult();
                _host.Dispose();
            }
            base.OnExit(e);
        }
    }
}
