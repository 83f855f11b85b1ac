/*
 * Sends an IpcMessage to another program on Windows. The message is serialized to JSON and encoded
 * as UTF-8 bytes in unmanaged memory, then handed over in a WM_COPYDATA message to the top-level
 * window whose title is TargetWindowName. TargetWindowName must be set before sending; App sets it
 * at startup from ProductConfig.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace AIPetDesktop.Infrastructure.IPC
{
    /// <summary>
    /// Messages to the partner host program's window, as JSON in a WM_COPYDATA message.
    /// </summary>
    public static class MessageWindow
    {
        private const int WM_COPYDATA = 0x004A;

        /// <summary>The window name of the partner host program's message window.</summary>
        public static string TargetWindowName { get; set; } = "";

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Delivers the message; throws when the partner's window is not there.
        /// </summary>
        public static Task SendRequestAsync(IpcMessage message)
        {
            // Runs on the thread pool because SendMessage blocks until the receiving window has
            // handled the message.
            return Task.Run(() =>
            {
                if (!OperatingSystem.IsWindows())
                {
                    throw new PlatformNotSupportedException("WM_COPYDATA needs Windows");
                }
                // A null class name lets any window class match; only the title is compared.
                var hwnd = FindWindow(null, TargetWindowName);
                if (hwnd == IntPtr.Zero)
                {
                    throw new InvalidOperationException($"窗口 {TargetWindowName} 不存在");
                }
                // The bytes carry no terminating zero. The receiver learns their length from
                // cbData.
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
                var buffer = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    var data = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = bytes.Length, lpData = buffer };
                    // SendMessage returns only after the receiver has handled the message, which
                    // is why the buffer is freed in the finally block. The return value is
                    // ignored.
                    SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref data);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            });
        }
    }

    public class IpcMessage
    {
        /// <summary>
        /// With the default serializer options these property names appear in the JSON exactly as
        /// written, in lower case.
        /// </summary>
        public string method { get; set; }
        public string content { get; set; }
    }
}
