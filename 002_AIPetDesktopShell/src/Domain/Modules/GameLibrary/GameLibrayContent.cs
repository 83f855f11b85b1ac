namespace AIPetDesktop.Domain.Modules.GameLibrary
{
    /// <summary>
    /// The local game library by game id.
    /// </summary>
    public static class GameLibrayContent
    {
        public static Task<GameLibraryExport.GameFrontData?> GetGameFrontDataById(int gameId) => throw new NotImplementedException();

        public static Task<bool> RemoveByIdAsync(List<int> gameIds) => throw new NotImplementedException();
    }
}
