using Microsoft.Extensions.DependencyInjection;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.GameLibrary
{
    /// <summary>
    /// The local game library by game id: the same library as the GameLibraryExport singleton of the service provider.
    /// </summary>
    public static class GameLibrayContent
    {
        private static GameLibraryExport Library => AppContext.ServiceProvider.GetRequiredService<GameLibraryExport>();

        /// <summary>
        /// The data of one game, or null when it is not in the library.
        /// </summary>
        public static Task<GameLibraryExport.GameFrontData?> GetGameFrontDataById(int gameId)
        {
            return Library.GetGameById(gameId);
        }

        /// <summary>
        /// Removes these games from the library and saves it; false when none of them was in it.
        /// </summary>
        public static Task<bool> RemoveByIdAsync(List<int> gameIds)
        {
            return Library.RemoveGames(gameIds);
        }
    }
}
