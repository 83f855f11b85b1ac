namespace AIPetDesktop.Domain.Modules.GameLibrary
{
    /// <summary>
    /// The local game library: start paths, arguments and default source per game.
    /// </summary>
    public class GameLibraryExport
    {
        public object? OpenChooseFile() => throw new NotImplementedException();

        public Task<GameFrontData> GetLocalGameInfo(int? gameId) => throw new NotImplementedException();

        public Task<bool> setLocalGamePath(int? gameId, string? gamePath, string? arguments) => throw new NotImplementedException();

        public Task<bool> SetDefaultGameSource(int? gameId, string? source) => throw new NotImplementedException();

        public Task<bool> StartGame(int? gameId) => throw new NotImplementedException();

        public Task<List<int>> GetLocalGameList() => throw new NotImplementedException();

        public class GameFrontData
        {
        }
    }
}
