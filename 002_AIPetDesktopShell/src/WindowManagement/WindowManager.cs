using System.Windows;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Infrastructure.Singleton;
using AIPetDesktop.Shell.Controls.WebWindow;

namespace AIPetDesktop.Shell.WindowManagement
{
    /// <summary>
    /// The open window of each window type; creates windows from their config.
    /// </summary>
    public class WindowManager : SingletonBase<WindowManager>
    {
        private WindowManager()
        {
        }

        public Window? GetActiveWindow(WindowType windowType) => throw new NotImplementedException();

        public IEnumerable<WebWindowBase> GetAllWebWindows() => throw new NotImplementedException();

        public Task<Window?> TryCreateWindow(WindowConfig config) => throw new NotImplementedException();

        public Task<Window?> TryCreateDefaultWindow(WindowType windowType) => throw new NotImplementedException();

        public static WindowConfig? GetDefaultConfig(WindowType windowType) => throw new NotImplementedException();
    }
}
