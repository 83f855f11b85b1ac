using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AIPetDesktop.Shell.WindowManagement
{
    public static class WindowUtility
    {
        /// <summary>
        /// Restores the window when it is minimised and puts it above the others.
        /// </summary>
        public static void BringToFront(this Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            // Toggling Topmost raises the window without leaving it always on top.
            var topmost = window.Topmost;
            window.Topmost = true;
            window.Topmost = topmost;
            window.Activate();
        }

        /// <summary>
        /// The working area of the window's screen in WPF units (the screen gives physical
        /// pixels, the window's size and place are in WPF units). Runs on the UI thread.
        /// </summary>
        public static Rect GetWorkingAreaInDips(this Window window)
        {
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).EnsureHandle()).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(window);
            return new Rect(area.Left / dpi.DpiScaleX, area.Top / dpi.DpiScaleY, area.Width / dpi.DpiScaleX, area.Height / dpi.DpiScaleY);
        }
    }
}
