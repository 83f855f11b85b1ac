namespace AIPetDesktop.Shell.WindowManagement.ExtScreen
{
    /// <summary>
    /// The screens attached to this machine.
    /// </summary>
    public class ScreenDetectionService
    {
        public static ScreenDetectionService Instance { get; } = new ScreenDetectionService();

        public List<ScreenInfo> GetDetailedScreenInfo() => throw new NotImplementedException();

        public ScreenInfo GetPrimaryScreen() => throw new NotImplementedException();
    }

    public record ScreenInfo(string DeviceName, ScreenRect Bounds, ScreenRect WorkingArea, bool IsPrimary);

    public record ScreenRect(int X, int Y, int Width, int Height);
}
