using System.Text.Json.Serialization;

namespace AIPetDesktop.Shell.ViewModel.WebWindow
{
    /// <summary>
    /// What the multimedia window plays, as the page that opens it sends it.
    /// </summary>
    public class MultimediaModel
    {
        /// <summary>"video", "audio" or "image".</summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("cover")]
        public string Cover { get; set; }

        /// <summary>Who sent it, shown as "from ...".</summary>
        [JsonPropertyName("from")]
        public string From { get; set; }
    }
}
