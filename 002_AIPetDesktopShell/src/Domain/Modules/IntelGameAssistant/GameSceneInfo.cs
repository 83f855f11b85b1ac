namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// A scene as the markup list shows it.
    /// </summary>
    public class GameSceneOverviewInfo
    {
        public string GamePicThumbnail { get; set; }
    }

    /// <summary>
    /// A scene as the page edits it.
    /// </summary>
    public class GameSceneDetailInfo
    {
    }
}
