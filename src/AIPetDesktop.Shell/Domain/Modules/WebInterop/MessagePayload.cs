using System.Text.Json.Serialization;

namespace AIPetDesktop.Domain.Modules.WebInterop
{
    /// <summary>
    /// A message posted to the pages as JSON.
    /// </summary>
    public class MessagePayload
    {
        [JsonPropertyName("targetId")]
        public int TargetId { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("data")]
        public object Data { get; set; }

        [JsonPropertyName("timestamp")]
        public long Timestamp { get; set; }
    }
}
