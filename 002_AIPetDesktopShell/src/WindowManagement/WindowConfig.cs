using AIPetDesktop.Domain.Shared;

namespace AIPetDesktop.Shell.WindowManagement
{
    /// <summary>
    /// How a window of one type is created: its page and the query of that page.
    /// </summary>
    public class WindowConfig
    {
        public WindowType WindowType { get; set; }

        /// <summary>The page: a path under the local web folder, or an absolute address.</summary>
        public string Url { get; set; }

        /// <summary>The query string the page gets, without "?".</summary>
        public string UrlParams { get; set; }
    }
}
