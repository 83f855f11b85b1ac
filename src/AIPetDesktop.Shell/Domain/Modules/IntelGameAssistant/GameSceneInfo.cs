using System.Text.Json.Serialization;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// A scene as the markup list shows it.
    /// </summary>
    public class GameSceneOverviewInfo
    {
        /// <summary>The scene's id; the pages send it back as a number or as a string.</summary>
        [JsonPropertyName("event_id")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public long Id { get; set; }

        /// <summary>The game the scene was captured in (the application's name).</summary>
        [JsonPropertyName("game")]
        public string Game { get; set; }

        [JsonPropertyName("event_name")]
        public string Name { get; set; }

        /// <summary>The stored thumbnail path; the handlers turn it into a web address.</summary>
        [JsonPropertyName("game_pic_thumbnail")]
        public string GamePicThumbnail { get; set; }

        /// <summary>One of <see cref="GameSceneState"/>.</summary>
        [JsonPropertyName("state")]
        public string State { get; set; }

        /// <summary>Unix time in milliseconds.</summary>
        [JsonPropertyName("create_time")]
        public long CreateTime { get; set; }

        /// <summary>Unix time in milliseconds.</summary>
        [JsonPropertyName("update_time")]
        public long UpdateTime { get; set; }
    }

    /// <summary>
    /// A scene as the page edits it. Saving changes only the name and the description.
    /// </summary>
    public class GameSceneDetailInfo : GameSceneOverviewInfo
    {
        [JsonPropertyName("event_desc")]
        public string Description { get; set; }

        /// <summary>The stored image path; the controller turns it into a web address.</summary>
        [JsonPropertyName("game_pic")]
        public string GamePic { get; set; }
    }

    /// <summary>
    /// How far a scene has gone: a draft, handed to the Intel runtime, or shared to the cloud.
    /// Deploying keeps a shared scene shared; only going back to draft moves a scene back.
    /// </summary>
    public static class GameSceneState
    {
        public const string Draft = "draft";
        public const string Deployed = "deployed";
        public const string Shared = "shared";
    }
}
