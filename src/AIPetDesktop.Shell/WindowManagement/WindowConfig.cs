using System.Windows;
using AIPetDesktop.Domain.Shared;

namespace AIPetDesktop.Shell.WindowManagement
{
    /// <summary>
    /// How a window of one type is made: its window class, page, size and style.
    /// </summary>
    public class WindowConfig
    {
        public WindowType WindowType { get; set; }

        /// <summary>Makes the window (its class).</summary>
        public Func<WindowType, Window> Create { get; set; }

        /// <summary>The page: a path under the local web folder, or an absolute address.</summary>
        public string Url { get; set; }

        /// <summary>The query string the page gets, without "?".</summary>
        public string UrlParams { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public bool Topmost { get; set; }

        public bool ShowInTaskbar { get; set; } = true;
    }
}
