using System.Text.Json;
using AIPetDesktop.Domain.Modules.WebInterop;
using AIPetDesktop.Domain.Shared;
using AIPetDesktop.Shell.ViewModel.WebWindow;

namespace AIPetDesktop.Shell.Controls.WebWindow
{
    /// <summary>
    /// The web window that plays what the pages send; its page gets each model as a
    /// "multimedia_update" message.
    /// </summary>
    public class MultiMediaWindow : PlainWebWindow
    {
        private MultimediaModel? _model;

        public MultiMediaWindow(WindowType windowType) : base(windowType)
        {
            // A model handed over before the page has loaded is sent again once it has.
            WebView.NavigationCompleted += async (_, e) =>
            {
                if (e.IsSuccess && _model != null)
                {
                    await PostModel();
                }
            };
        }

        public async Task Update(MultimediaModel model)
        {
            _model = model;
            await PostModel();
        }

        private Task PostModel()
        {
            return PostWebMessageAsJsonAsync(JsonSerializer.Serialize(new MessagePayload
            {
                TargetId = (int)WindowType,
                Type = "multimedia_update",
                Data = _model,
                Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds()
            }));
        }
    }
}
