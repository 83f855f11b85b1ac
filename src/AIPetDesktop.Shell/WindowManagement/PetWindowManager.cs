using System.Windows;
using AIPetDesktop.Domain.EventBus;
using AIPetDesktop.Domain.Modules;
using AIPetDesktop.Domain.Shared;
using Microsoft.Extensions.Logging;
using Prism.Events;

namespace AIPetDesktop.Shell.WindowManagement
{
    /// <summary>
    /// The pet's window and its mode: desktop pet or suspended ball.
    /// </summary>
    public class PetWindowManager
    {
        /// <summary>The mode names, as the petDisplayMode setting stores them.</summary>
        private const string SuspendedModeName = "suspended";
        private const string DesktopModeName = "desktop";

        /// <summary>Side of the square suspended-ball window, in WPF units.</summary>
        private const double SuspendedBallSize = 80;

        /// <summary>Gap between the window and the right and bottom edges of the working area.</summary>
        private const double EdgeMargin = 20;

        private readonly ISettingsService _settingsService;
        private readonly ILogger<PetWindowManager> _logger;

        /// <summary>
        /// The mode once the pet window has taken one or a switch was asked for; until then the
        /// mode is the one the petDisplayMode setting names.
        /// </summary>
        private bool? _isSuspendedBallMode;

        public PetWindowManager(ISettingsService settingsService, ILogger<PetWindowManager> logger, IEventAggregator eventAggregator)
        {
            _settingsService = settingsService;
            _logger = logger;
            // The mode follows each write of petDisplayMode (as login-init's on the first start); a
            // switch request has already taken the mode it writes, so nothing changes again then.
            eventAggregator.GetEvent<SettingChanedEvent>().Subscribe(entry =>
            {
                if (entry.Key == "petDisplayMode")
                {
                    SetSuspendedBallMode(entry.Value?.ToString() == SuspendedModeName);
                }
            });
        }

        /// <summary>True in suspended-ball mode.</summary>
        public bool IsSuspendedBallMode()
        {
            return _isSuspendedBallMode ?? (_settingsService.SettingInfo?.PetDisplayMode == SuspendedModeName);
        }

        /// <summary>"suspended" or "desktop", the values of the petDisplayMode setting.</summary>
        public string GetCurrentModeName()
        {
            return IsSuspendedBallMode() ? SuspendedModeName : DesktopModeName;
        }

        /// <summary>The open pet window (Live2D host), or null.</summary>
        public Window? GetPetWindow()
        {
            return WindowManager.Instance.GetActiveWindow(WindowType.Live2D_HOST_WINDOW);
        }

        /// <summary>
        /// Shows or hides the window; false when it already was in that state.
        /// </summary>
        public bool PetWindowVisibleSwitch(Window window, bool visible)
        {
            return window.Dispatcher.Invoke(() =>
            {
                if ((window.Visibility == Visibility.Visible) == visible)
                {
                    return false;
                }
                if (visible)
                {
                    window.Show();
                }
                else
                {
                    window.Hide();
                }
                return true;
            });
        }

        /// <summary>
        /// Switches to the suspended ball (true) or the desktop pet (false) and gives the open pet
        /// window that mode's size and place; false when already in that mode. A pet window opened
        /// later takes the mode when it is shown.
        /// </summary>
        public bool SetSuspendedBallMode(bool suspended)
        {
            if (IsSuspendedBallMode() == suspended)
            {
                return false;
            }
            _isSuspendedBallMode = suspended;
            _logger.LogInformation("桌宠窗口切换为{0}模式", GetCurrentModeName());
            var window = GetPetWindow();
            if (window != null)
            {
                window.Dispatcher.Invoke(() =>
                {
                    // A window not shown yet gets its layout from ApplyCurrentMode when it loads.
                    if (window.IsLoaded)
                    {
                        ApplyLayout(window);
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// Called by the pet window when it is first shown: fixes the mode (from the setting
        /// unless a switch came first) and gives the window its size and place.
        /// </summary>
        public void ApplyCurrentMode(Window window)
        {
            _isSuspendedBallMode = IsSuspendedBallMode();
            ApplyLayout(window);
        }

        /// <summary>
        /// The mode's size and place in the working area of the window's screen: the desktop pet
        /// at the size of its window config in the bottom right corner, the ball at the right edge,
        /// two thirds of the way down. Runs on the UI thread.
        /// </summary>
        private void ApplyLayout(Window window)
        {
            var suspended = IsSuspendedBallMode();
            double width = SuspendedBallSize;
            double height = SuspendedBallSize;
            if (!suspended)
            {
                var config = WindowManager.GetDefaultConfig(WindowType.Live2D_HOST_WINDOW);
                width = config.Width;
                height = config.Height;
            }
            var area = window.GetWorkingAreaInDips();

            window.Width = width;
            window.Height = height;
            window.Left = Math.Max(area.Left, area.Right - width - EdgeMargin);
            window.Top = suspended
                ? Math.Max(area.Top, area.Top + area.Height * 2 / 3 - height / 2)
                : Math.Max(area.Top, area.Bottom - height - EdgeMargin);
        }
    }
}
