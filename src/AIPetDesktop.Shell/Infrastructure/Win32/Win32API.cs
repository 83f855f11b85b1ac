/*
 * Wraps user32 calls for WPF windows and switches their WS_EX_NOACTIVATE extended style.
 * SetWindowNoActive sets the bit so the window is not activated when shown or clicked.
 * SetWindowActive clears it, brings the window to the foreground and activates it. Both get the
 * handle through EnsureHandle, which creates the handle even before the window is shown. Both read
 * the whole extended style and write it back, so the other bits are kept.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AIPetDesktop.Infrastructure.Win32
{
    /// <summary>
    /// Win32 calls on WPF windows.
    /// </summary>
    public static class Win32API
    {
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_NOACTIVATE = 0x08000000;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Lets the window take the focus again and gives it the focus.
        /// </summary>
        public static void SetWindowActive(Window window)
        {
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            // Only the WS_EX_NOACTIVATE bit is cleared, and it is cleared before the window is
            // brought forward and activated.
            SetExStyle(hwnd, GetExStyle(hwnd) & ~WS_EX_NOACTIVATE);
            SetForegroundWindow(hwnd);
            window.Activate();
        }

        /// <summary>
        /// Keeps the window from taking the focus when it is shown or clicked.
        /// </summary>
        public static void SetWindowNoActive(this Window window)
        {
            var hwnd = new WindowInteropHelper(window).EnsureHandle();
            // ORing in the bit keeps every other extended style bit as read.
            SetExStyle(hwnd, GetExStyle(hwnd) | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// Read as a long so the full pointer-sized value survives in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        private static long GetExStyle(IntPtr hwnd) => GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();

        private static void SetExStyle(IntPtr hwnd, long style) => SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(style));
    }
}
