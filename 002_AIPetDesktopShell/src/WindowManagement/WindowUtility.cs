using System.Windows;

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
    }
}
