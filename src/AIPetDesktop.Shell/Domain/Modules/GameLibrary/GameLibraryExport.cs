using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIPetDesktop.Infrastructure.Lock;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules.GameLibrary
{
    /// <summary>
    /// The local game library: start paths, arguments and default source per game.
    /// It is kept in game_library.json in the data folder; one lock guards the file and the games in memory.
    /// </summary>
    public class GameLibraryExport
    {
        /// <summary>
        /// The source of every path set through setLocalGamePath: that call names no source, so a path the
        /// user chose on this computer is always the "local" source of its game.
        /// </summary>
        private const string LocalSource = "local";

        private readonly string _libraryFile = Path.Combine(AppContext.DataPath, "game_library.json");
        private readonly SemaphoreLock _lock = new SemaphoreLock();
        private Dictionary<int, GameFrontData>? _games;

        /// <summary>
        /// Lets the user pick a program (*.exe or *.lnk); the chosen path, or null when cancelled. Runs on the UI thread.
        /// </summary>
        public object? OpenChooseFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择游戏启动程序",
                Filter = "程序 (*.exe;*.lnk)|*.exe;*.lnk",
                CheckFileExists = true,
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// The start data of a game; a game not in the library gives its id with no paths and no default source.
        /// </summary>
        public async Task<GameFrontData> GetLocalGameInfo(int? gameId)
        {
            if (gameId == null)
            {
                throw new ArgumentNullException(nameof(gameId));
            }
            return await GetGameById(gameId.Value) ?? new GameFrontData { GameId = gameId.Value };
        }

        /// <summary>
        /// Adds the game or updates it: its "local" source gets this path and these arguments, and it becomes the
        /// default source when the game has no default source with a path yet. False without an id or a path.
        /// </summary>
        public async Task<bool> setLocalGamePath(int? gameId, string? gamePath, string? arguments)
        {
            if (gameId == null || string.IsNullOrWhiteSpace(gamePath))
            {
                return false;
            }
            using (await _lock.LockAsync())
            {
                var games = await LoadGames();
                if (!games.TryGetValue(gameId.Value, out var game))
                {
                    game = new GameFrontData { GameId = gameId.Value };
                    games[gameId.Value] = game;
                }
                game.GamePath[LocalSource] = gamePath;
                game.Arguments[LocalSource] = arguments ?? "";
                if (game.Source == null || !game.GamePath.ContainsKey(game.Source))
                {
                    game.Source = LocalSource;
                }
                await SaveGames(games);
                return true;
            }
        }

        /// <summary>
        /// Makes a source of the game its default; false when the game is missing or has no path for that source.
        /// </summary>
        public async Task<bool> SetDefaultGameSource(int? gameId, string? source)
        {
            if (gameId == null || source == null)
            {
                return false;
            }
            using (await _lock.LockAsync())
            {
                var games = await LoadGames();
                if (!games.TryGetValue(gameId.Value, out var game) || !game.GamePath.ContainsKey(source))
                {
                    return false;
                }
                game.Source = source;
                await SaveGames(games);
                return true;
            }
        }

        /// <summary>
        /// Launches the path of the game's default source with its arguments, in the folder of that file.
        /// False when the game, its default source or its file is missing.
        /// </summary>
        public async Task<bool> StartGame(int? gameId)
        {
            if (gameId == null)
            {
                return false;
            }
            var game = await GetGameById(gameId.Value);
            if (game?.Source == null || !game.GamePath.TryGetValue(game.Source, out var path) || !File.Exists(path))
            {
                return false;
            }
            Process.Start(new ProcessStartInfo(path, game.Arguments.GetValueOrDefault(game.Source) ?? "")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path),
            });
            return true;
        }

        /// <summary>
        /// The ids of the games in the library.
        /// </summary>
        public async Task<List<int>> GetLocalGameList()
        {
            using (await _lock.LockAsync())
            {
                return (await LoadGames()).Keys.ToList();
            }
        }

        /// <summary>
        /// One game's data, or null when the game is not in the library.
        /// </summary>
        internal async Task<GameFrontData?> GetGameById(int gameId)
        {
            using (await _lock.LockAsync())
            {
                return (await LoadGames()).TryGetValue(gameId, out var game) ? game : null;
            }
        }

        /// <summary>
        /// Removes these games and saves the library; false when none of them was in it.
        /// </summary>
        internal async Task<bool> RemoveGames(List<int> gameIds)
        {
            using (await _lock.LockAsync())
            {
                var games = await LoadGames();
                var removed = gameIds.Count(id => games.Remove(id));
                if (removed == 0)
                {
                    return false;
                }
                await SaveGames(games);
                return true;
            }
        }

        /// <summary>
        /// The games, read from the file on first use (none when there is no file yet). Called under the lock.
        /// </summary>
        private async Task<Dictionary<int, GameFrontData>> LoadGames()
        {
            if (_games == null)
            {
                var list = new List<GameFrontData>();
                if (File.Exists(_libraryFile))
                {
                    await using var stream = File.OpenRead(_libraryFile);
                    list = await JsonSerializer.DeserializeAsync<List<GameFrontData>>(stream) ?? list;
                }
                _games = list.ToDictionary(g => g.GameId);
            }
            return _games;
        }

        /// <summary>
        /// Writes the games to the file. Called under the lock.
        /// </summary>
        private async Task SaveGames(Dictionary<int, GameFrontData> games)
        {
            await using var stream = File.Create(_libraryFile);
            await JsonSerializer.SerializeAsync(stream, games.Values.ToList());
        }

        /// <summary>
        /// One game of the library as the page reads and sends it.
        /// </summary>
        public class GameFrontData
        {
            [JsonPropertyName("game_id")]
            public int GameId { get; set; }

            /// <summary>Start path per source.</summary>
            [JsonPropertyName("game_path")]
            public Dictionary<string, string> GamePath { get; set; } = new Dictionary<string, string>();

            /// <summary>Start arguments per source.</summary>
            [JsonPropertyName("arguments")]
            public Dictionary<string, string> Arguments { get; set; } = new Dictionary<string, string>();

            /// <summary>The default source, the one StartGame launches.</summary>
            [JsonPropertyName("source")]
            public string? Source { get; set; }
        }
    }
}
