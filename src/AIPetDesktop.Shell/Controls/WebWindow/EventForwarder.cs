using System.Windows;
using System.Windows.Interop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.WindowManagement;
using static AIPetDesktop.Infrastructure.Win32.Win32API;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// The boundary check: measures how close a window (by default the pet window) is to the
    /// left and right edges of its screen.
    /// </summary>
    public class EventForwarder
    {
        /// <summary>Distance to a screen edge, in physical pixels, at or below which the edge counts as reached.</summary>
        private const int EdgeTriggerThreshold = 20;

        private readonly IntPtr _hwnd;
        private readonly Window? _window;

        public EventForwarder(WindowType windowType, IntPtr hwnd, Window? window)
        {
            _hwnd = hwnd;
            _window = window;
        }

        /// <summary>
        /// Measures the distances (physical pixels, negative when the window reaches past the edge)
        /// between the window and the left and right edges of the screen it is on, and triggers on
        /// the nearer edge when that is within the threshold. The window is the given handle, else
        /// the given window, else the open pet window; null when there is none.
        /// </summary>
        private BoundaryCheckResult? PerformSimpleBoundaryCheck()
        {
            var hwnd = _hwnd;
            if (hwnd == IntPtr.Zero)
            {
                var window = _window ?? WindowManager.Instance.GetActiveWindow(WindowType.Live2D_HOST_WINDOW);
                if (window == null)
                {
                    return null;
                }
                hwnd = window.Dispatcher.Invoke(() => new WindowInteropHelper(window).Handle);
            }
            if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var rect))
            {
                return null;
            }

            var screen = System.Windows.Forms.Screen.FromHandle(hwnd).Bounds;
            var result = new BoundaryCheckResult
            {
                DistanceToScreenLeft = rect.Left - screen.Left,
                DistanceToScreenRight = screen.Right - rect.Right,
            };
            var nearLeft = result.DistanceToScreenLeft <= EdgeTriggerThreshold;
            var nearRight = result.DistanceToScreenRight <= EdgeTriggerThreshold;
            if (nearLeft || nearRight)
            {
                result.WasTriggered = true;
                // A window wider than the screen is near both edges; the nearer one is reported.
                result.TriggerDirection = nearLeft && (!nearRight || result.DistanceToScreenLeft <= result.DistanceToScreenRight) ? "left" : "right";
            }
            return result;
        }
    }

    public class BoundaryCheckResult
    {
        /// <summary>"left", "right", or null when no edge is near.</summary>
        public string? TriggerDirection { get; set; }
        public bool WasTriggered { get; set; }
        public double DistanceToScreenRight { get; set; }
        public double DistanceToScreenLeft { get; set; }
    }
}
