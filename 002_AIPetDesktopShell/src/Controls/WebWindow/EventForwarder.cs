using System.Windows;
using AIPetDesktop.Domain.Shared;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// Watches a window for the pages of a window type; the boundary check measures how close
    /// the pet window is to its screen's edges.
    /// </summary>
    public class EventForwarder
    {
        private readonly WindowType _windowType;
        private readonly IntPtr _hwnd;
        private readonly Window? _window;

        public EventForwarder(WindowType windowType, IntPtr hwnd, Window? window)
        {
            _windowType = windowType;
            _hwnd = hwnd;
            _window = window;
        }

        private BoundaryCheckResult PerformSimpleBoundaryCheck() => throw new NotImplementedException();
    }

    public class BoundaryCheckResult
    {
        /// <summary>"left", "right", or null when no edge is near.</summary>
        public string? TriggerDirection { get; set; }
        public bool WasTriggered { get; set; }
        public double DistanceToScreenRight { get; set; }
        public double DistanceToScreenLeft { get; set; }
    }
}
