using Microsoft.Web.WebView2.Wpf;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.ViewModel.WebWindow;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// The web window that plays the multimedia the pages send.
    /// </summary>
    public class MultiMediaWindow : WebWindowBase
    {
        public MultiMediaWindow() : base(WindowType.MultimediaOutput, null)
        {
        }

        public override WebView2 WebView => throw new NotImplementedException();

        public Task Update(MultimediaModel model) => throw new NotImplementedException();
    }
}
