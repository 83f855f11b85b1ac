using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIPetDesktop.Domain.Jobs.VisibleApplication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Jobs.AppScreenShare
{
    /// <summary>
    /// Which applications may be shared with the pet, per executable path.
    /// The permissions set are kept in appSharePermission.json in the data folder; an application
    /// never set is not shared (DefaultPermission), so nothing is shown to the pet before the user allows it.
    /// Called from thread-pool threads: one lock guards the permissions and their file.
    /// </summary>
    public class AppScreenSharePermissionManager
    {
        /// <summary>The permission of an application that was never set.</summary>
        public const bool DefaultPermission = false;

        private readonly ILogger<AppScreenSharePermissionManager> _logger;
        // The monitor takes this manager in its constructor, so it is resolved when first needed.
        private readonly IServiceProvider _serviceProvider;
        private readonly string _filePath = Path.Combine(AppContext.DataPath, "appSharePermission.json");
        private readonly object _lock = new();
        private Dictionary<string, AppSharePermissionClass>? _permissions;

        public AppScreenSharePermissionManager(ILogger<AppScreenSharePermissionManager> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The applications visible now (topmost first), then the other kept ones, each with its permission.
        /// </summary>
        public async Task<List<AppSharePermissionClass>> GetAllAppSharePermission()
        {
            var visible = await GetVisibleApplications();
            lock (_lock)
            {
                return GetKnownApplications(visible, LoadPermissions());
            }
        }

        /// <summary>
        /// Sets and keeps the permission of the executable.
        /// </summary>
        public void SetAppSharePermission(string path, bool permission)
        {
            var visible = GetVisibleApplications().GetAwaiter().GetResult();
            lock (_lock)
            {
                var permissions = LoadPermissions();
                var name = permissions.TryGetValue(path, out var kept) ? kept.Name
                    : visible.FirstOrDefault(app => string.Equals(app.Path, path, StringComparison.OrdinalIgnoreCase))?.Name
                    ?? Path.GetFileNameWithoutExtension(path);
                permissions[path] = new AppSharePermissionClass { Name = name, Path = path, Permission = permission };
                SavePermissions(permissions);
            }
        }

        /// <summary>
        /// Sets and keeps the permission of every known application (visible now or kept); true when saved.
        /// </summary>
        public bool SetAllAppSharePermission(bool permission)
        {
            try
            {
                var visible = GetVisibleApplications().GetAwaiter().GetResult();
                lock (_lock)
                {
                    var permissions = LoadPermissions();
                    foreach (var app in GetKnownApplications(visible, permissions))
                    {
                        app.Permission = permission;
                        permissions[app.Path] = app;
                    }
                    SavePermissions(permissions);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Saving every application's share permission failed");
                return false;
            }
        }

        /// <summary>
        /// The permission kept for the executable, else DefaultPermission.
        /// </summary>
        public bool GetAppSharePermission(string path)
        {
            lock (_lock)
            {
                return LoadPermissions().TryGetValue(path, out var kept) ? kept.Permission : DefaultPermission;
            }
        }

        private Task<List<ApplicationInfo>> GetVisibleApplications()
        {
            return _serviceProvider.GetRequiredService<VisibleApplicationMonitor>().GetActiveAppList();
        }

        /// <summary>
        /// Copies of the visible applications with their permissions, then the kept ones not visible. Under the lock.
        /// </summary>
        private static List<AppSharePermissionClass> GetKnownApplications(List<ApplicationInfo> visible, Dictionary<string, AppSharePermissionClass> permissions)
        {
            var known = visible
                .Select(app => new AppSharePermissionClass
                {
                    Name = app.Name,
                    Path = app.Path,
                    Permission = permissions.TryGetValue(app.Path, out var kept) ? kept.Permission : DefaultPermission,
                })
                .ToList();
            var visiblePaths = new HashSet<string>(known.Select(app => app.Path), StringComparer.OrdinalIgnoreCase);
            known.AddRange(permissions.Values
                .Where(kept => !visiblePaths.Contains(kept.Path))
                .Select(kept => new AppSharePermissionClass { Name = kept.Name, Path = kept.Path, Permission = kept.Permission }));
            return known;
        }

        /// <summary>
        /// The kept permissions, read from the file on first use. Under the lock.
        /// </summary>
        private Dictionary<string, AppSharePermissionClass> LoadPermissions()
        {
            if (_permissions != null)
            {
                return _permissions;
            }
            var permissions = new Dictionary<string, AppSharePermissionClass>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(_filePath))
            {
                try
                {
                    var kept = JsonSerializer.Deserialize<List<AppSharePermissionClass>>(File.ReadAllText(_filePath)) ?? new();
                    foreach (var app in kept)
                    {
                        permissions[app.Path] = app;
                    }
                }
                catch (JsonException ex)
                {
                    _logger.LogError(ex, "The share permission file {Path} cannot be read; starting from none", _filePath);
                }
            }
            _permissions = permissions;
            return _permissions;
        }

        /// <summary>
        /// Writes the permissions to the file. Under the lock.
        /// </summary>
        private void SavePermissions(Dictionary<string, AppSharePermissionClass> permissions)
        {
            File.WriteAllText(_filePath, JsonSerializer.Serialize(permissions.Values.ToList()));
        }

        /// <summary>
        /// An application with its share permission, as the pages and the file hold it.
        /// </summary>
        public class AppSharePermissionClass
        {
            [JsonPropertyName("name")]
            public string Name { get; set; }

            [JsonPropertyName("path")]
            public string Path { get; set; }

            [JsonPropertyName("permission")]
            public bool Permission { get; set; }
        }
    }
}
