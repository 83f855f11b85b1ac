namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game scenes in the assistant's database.
    /// </summary>
    public static class IntelGameAssistantDbRepository
    {
        public static void Init() => throw new NotImplementedException();

        public static List<object> GetMarkupedGames() => throw new NotImplementedException();

        public static List<GameSceneOverviewInfo> GetSceneList(string? game) => throw new NotImplementedException();
    }
}
