namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// Web windows that accept dropped files and hand their paths to the page.
    /// </summary>
    public class WebWindowDropManager
    {
        public static WebWindowDropManager Instance { get; } = new WebWindowDropManager();

        public void RegisterDropWindow(WebWindowBase window) => throw new NotImplementedException();

        public void UnregisterDropWindow(WebWindowBase window) => throw new NotImplementedException();
    }
}
