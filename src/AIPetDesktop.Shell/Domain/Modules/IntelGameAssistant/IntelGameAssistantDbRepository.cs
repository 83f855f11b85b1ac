using System.IO;
using Microsoft.Data.Sqlite;

namespace AIPetDesktop.Domain.Modules.IntelGameAssistant
{
    /// <summary>
    /// The game scenes in the assistant's database: a SQLite file in the data folder
    /// (<see cref="GameMarkupPathHelper.DatabasePath"/>). Times are Unix milliseconds; image paths
    /// are stored as full paths.
    /// </summary>
    public static class IntelGameAssistantDbRepository
    {
        private const string SceneColumns = "id, game, name, description, image_path, thumbnail_path, state, create_time, update_time";

        /// <summary>
        /// Creates the schema when it is absent. Every call opens through here, so a database file
        /// removed meanwhile is made again.
        /// </summary>
        public static void Init()
        {
            using var connection = Open();
        }

        /// <summary>
        /// Each game that has scenes, with its count; the most recently changed game first.
        /// </summary>
        public static List<object> GetMarkupedGames()
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT game, COUNT(*) FROM game_scene GROUP BY game ORDER BY MAX(update_time) DESC";
            using var reader = command.ExecuteReader();
            var games = new List<object>();
            while (reader.Read())
            {
                games.Add(new { game = reader.GetString(0), count = reader.GetInt64(1) });
            }
            return games;
        }

        /// <summary>
        /// The scenes of a game (of every game when it is empty), the most recently changed first.
        /// </summary>
        public static List<GameSceneOverviewInfo> GetSceneList(string? game)
        {
            return QueryScenes(string.IsNullOrEmpty(game) ? "" : "WHERE game = $game", command =>
            {
                if (!string.IsNullOrEmpty(game))
                {
                    command.Parameters.AddWithValue("$game", game);
                }
            }).Cast<GameSceneOverviewInfo>().ToList();
        }

        /// <summary>
        /// The scenes with the given ids, the most recently changed first.
        /// </summary>
        public static List<GameSceneDetailInfo> GetSceneDetails(List<long> ids)
        {
            if (ids.Count == 0)
            {
                return new List<GameSceneDetailInfo>();
            }
            var names = ids.Select((_, i) => $"$id{i}").ToList();
            return QueryScenes($"WHERE id IN ({string.Join(", ", names)})", command =>
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    command.Parameters.AddWithValue(names[i], ids[i]);
                }
            });
        }

        /// <summary>The scene with the id, or null.</summary>
        public static GameSceneDetailInfo? GetSceneDetail(long id)
        {
            return GetSceneDetails(new List<long> { id }).FirstOrDefault();
        }

        /// <summary>
        /// Stores a new scene as a draft and returns its id.
        /// </summary>
        public static long AddScene(string game, string name, string description, string imagePath, string thumbnailPath)
        {
            var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO game_scene (game, name, description, image_path, thumbnail_path, state, create_time, update_time) " +
                "VALUES ($game, $name, $description, $image, $thumbnail, $state, $now, $now); SELECT last_insert_rowid();";
            command.Parameters.AddWithValue("$game", game);
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$description", description);
            command.Parameters.AddWithValue("$image", imagePath);
            command.Parameters.AddWithValue("$thumbnail", thumbnailPath);
            command.Parameters.AddWithValue("$state", GameSceneState.Draft);
            command.Parameters.AddWithValue("$now", now);
            return (long)command.ExecuteScalar()!;
        }

        /// <summary>
        /// Changes a scene's name and description; false when there is no such scene.
        /// </summary>
        public static bool UpdateSceneInfo(long id, string name, string description)
        {
            return Execute("UPDATE game_scene SET name = $name, description = $description, update_time = $now WHERE id = $id", command =>
            {
                command.Parameters.AddWithValue("$name", name);
                command.Parameters.AddWithValue("$description", description);
                command.Parameters.AddWithValue("$id", id);
            }) > 0;
        }

        /// <summary>
        /// Sets a scene's state; with onlyFrom, only a scene in that state changes. False when no row changed.
        /// </summary>
        public static bool UpdateState(long id, string state, string? onlyFrom = null)
        {
            return Execute("UPDATE game_scene SET state = $state, update_time = $now WHERE id = $id" + (onlyFrom == null ? "" : " AND state = $from"), command =>
            {
                command.Parameters.AddWithValue("$state", state);
                command.Parameters.AddWithValue("$id", id);
                if (onlyFrom != null)
                {
                    command.Parameters.AddWithValue("$from", onlyFrom);
                }
            }) > 0;
        }

        /// <summary>Removes a scene's row (not its files); false when there is no such scene.</summary>
        public static bool DeleteScene(long id)
        {
            return Execute("DELETE FROM game_scene WHERE id = $id", command => command.Parameters.AddWithValue("$id", id)) > 0;
        }

        /// <summary>
        /// Opens the database, creating the file and the schema when absent. Not pooled, so the
        /// file is not held open between calls.
        /// </summary>
        private static SqliteConnection Open()
        {
            Directory.CreateDirectory(GameMarkupPathHelper.MarkupDirectory);
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = GameMarkupPathHelper.DatabasePath,
                Pooling = false,
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE IF NOT EXISTS game_scene (" +
                "id INTEGER PRIMARY KEY AUTOINCREMENT, " +
                "game TEXT NOT NULL, " +
                "name TEXT NOT NULL DEFAULT '', " +
                "description TEXT NOT NULL DEFAULT '', " +
                "image_path TEXT NOT NULL, " +
                "thumbnail_path TEXT NOT NULL, " +
                "state TEXT NOT NULL DEFAULT 'draft', " +
                "create_time INTEGER NOT NULL, " +
                "update_time INTEGER NOT NULL); " +
                "CREATE INDEX IF NOT EXISTS ix_game_scene_game ON game_scene (game);";
            command.ExecuteNonQuery();
            return connection;
        }

        /// <summary>Runs a change with $now set to the current time; returns the rows changed.</summary>
        private static int Execute(string sql, Action<SqliteCommand> bind)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$now", DateTimeOffset.Now.ToUnixTimeMilliseconds());
            bind(command);
            return command.ExecuteNonQuery();
        }

        private static List<GameSceneDetailInfo> QueryScenes(string where, Action<SqliteCommand> bind)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {SceneColumns} FROM game_scene {where} ORDER BY update_time DESC";
            bind(command);
            using var reader = command.ExecuteReader();
            var scenes = new List<GameSceneDetailInfo>();
            while (reader.Read())
            {
                scenes.Add(new GameSceneDetailInfo
                {
                    Id = reader.GetInt64(0),
                    Game = reader.GetString(1),
                    Name = reader.GetString(2),
                    Description = reader.GetString(3),
                    GamePic = reader.GetString(4),
                    GamePicThumbnail = reader.GetString(5),
                    State = reader.GetString(6),
                    CreateTime = reader.GetInt64(7),
                    UpdateTime = reader.GetInt64(8),
                });
            }
            return scenes;
        }
    }
}
