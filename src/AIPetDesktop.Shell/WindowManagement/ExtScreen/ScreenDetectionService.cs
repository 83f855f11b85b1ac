namespace AIPetDesktop.Shell.WindowManagement.ExtScreen
{
    /// <summary>
    /// The screens attached to this machine.
    /// </summary>
    public class ScreenDetectionService
    {
        public static ScreenDetectionService Instance { get; } = new ScreenDetectionService();

        /// <summary>
        /// Every attached screen, in physical pixels; the working area leaves out the taskbar and
        /// docked bars.
        /// </summary>
        public List<ScreenInfo> GetDetailedScreenInfo()
        {
            return System.Windows.Forms.Screen.AllScreens.Select(ToScreenInfo).ToList();
        }

        /// <summary>
        /// The primary screen; throws when no screen is attached.
        /// </summary>
        public ScreenInfo GetPrimaryScreen()
        {
            var primary = System.Windows.Forms.Screen.PrimaryScreen ?? throw new InvalidOperationException("主屏幕信息获取失败");
            return ToScreenInfo(primary);
        }

        private static ScreenInfo ToScreenInfo(System.Windows.Forms.Screen screen)
        {
            return new ScreenInfo(screen.DeviceName, ToScreenRect(screen.Bounds), ToScreenRect(screen.WorkingArea), screen.Primary);
        }

        private static ScreenRect ToScreenRect(System.Drawing.Rectangle rect)
        {
            return new ScreenRect(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    public record ScreenInfo(string DeviceName, ScreenRect Bounds, ScreenRect WorkingArea, bool IsPrimary);

    public record ScreenRect(int X, int Y, int Width, int Height);
}
