using Microsoft.Web.WebView2.Wpf;
using AIPetDesktop.Domain.Shared;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// The pet's transparent, borderless, topmost web window.
    /// </summary>
    public class TransparentWebWindow : WebWindowBase
    {
        public TransparentWebWindow(WindowType windowType) : base(windowType, null)
        {
        }

        public override WebView2 WebView => throw new NotImplementedException();

        /// <summary>Moves the window back inside its screen's working area.</summary>
        public void TriggerBoundaryCheck(string reason, bool force) => throw new NotImplementedException();
    }
}
