using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIPetDesktop.Domain.EventBus;
using AIPetDesktop.Infrastructure.Lock;
using Microsoft.Extensions.Configuration;
using Prism.Events;
using AppContext = AIPetDesktop.Domain.Shared.AppContext;

namespace AIPetDesktop.Domain.Modules
{
    /// <summary>
    /// The user's settings in appsetting.json in the data folder.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private const string FileName = "appsetting.json";

        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly IEventAggregator _eventAggregator;

        private readonly SemaphoreLock _lock = new SemaphoreLock();

        private SettingInfo? _settingInfo;

        public SettingsService(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>The default settings shipped next to the program.</summary>
        private static string DefaultFilePath => Path.Combine(System.AppContext.BaseDirectory, FileName);

        /// <summary>The user's settings in the data folder.</summary>
        private static string UserFilePath => Path.Combine(AppContext.DataPath, FileName);

        /// <summary>
        /// The settings bound from the user's file over the shipped defaults; read once, then
        /// again after each write.
        /// </summary>
        public SettingInfo SettingInfo => _settingInfo ??= Load();

        /// <summary>
        /// Writes the key into the SettingInfo section of the user's file (made from the shipped
        /// defaults when absent), reloads the settings and publishes SettingChanedEvent.
        /// </summary>
        public async Task SetSettingInfoByKey(string key, JsonNode? value)
        {
            using (await _lock.LockAsync())
            {
                if (!File.Exists(UserFilePath))
                {
                    File.Copy(DefaultFilePath, UserFilePath);
                }
                var root = JsonNode.Parse(await File.ReadAllTextAsync(UserFilePath)) as JsonObject ?? new JsonObject();
                if (root[nameof(SettingInfo)] is not JsonObject section)
                {
                    section = new JsonObject();
                    root[nameof(SettingInfo)] = section;
                }
                section[key] = ToStoredValue(key, value);
                await File.WriteAllTextAsync(UserFilePath, root.ToJsonString(WriteOptions));
                _settingInfo = Load();
            }
            _eventAggregator.GetEvent<SettingChanedEvent>().Publish(new TaggedKeyValueEntry { Key = key, Value = value });
        }

        private static SettingInfo Load()
        {
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(DefaultFilePath, optional: false, reloadOnChange: false)
                .AddJsonFile(UserFilePath, optional: true, reloadOnChange: false)
                .Build();
            return configuration.GetSection(nameof(SettingInfo)).Get<SettingInfo>() ?? new SettingInfo();
        }

        /// <summary>
        /// The value as it is written. A setting held as a string (shortcutKey holds a JSON
        /// object's text) keeps an object or array sent for it as its JSON text, so it binds back.
        /// </summary>
        private static JsonNode? ToStoredValue(string key, JsonNode? value)
        {
            var property = typeof(SettingInfo).GetProperties()
                .FirstOrDefault(p => p.GetCustomAttribute<ConfigurationKeyNameAttribute>()?.Name == key);
            if (property?.PropertyType == typeof(string) && value is JsonObject or JsonArray)
            {
                return JsonValue.Create(value.ToJsonString());
            }
            return value?.DeepClone();
        }
    }
}
