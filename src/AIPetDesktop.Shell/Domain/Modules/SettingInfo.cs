using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace AIPetDesktop.Domain.Modules
{
    /// <summary>
    /// The user's settings, section SettingInfo of appsetting.json; pages read and write them by
    /// their key names.
    /// </summary>
    public class SettingInfo
    {
        /// <summary>JSON object of shortcut name to key gesture, e.g. {"recordKey":"ALT+X"}.</summary>
        [ConfigurationKeyName("shortcutKey")]
        [JsonPropertyName("shortcutKey")]
        public string ShortcutKey { get; set; }

        /// <summary>"desktop" or "suspended".</summary>
        [ConfigurationKeyName("petDisplayMode")]
        [JsonPropertyName("petDisplayMode")]
        public string PetDisplayMode { get; set; }

        /// <summary>"light" or "dark".</summary>
        [ConfigurationKeyName("themeMode")]
        [JsonPropertyName("themeMode")]
        public string ThemeMode { get; set; }

        /// <summary>Language code, e.g. "zh" or "en".</summary>
        [ConfigurationKeyName("language")]
        [JsonPropertyName("language")]
        public string Language { get; set; }

        /// <summary>Whether the Intel AI SDK is switched on.</summary>
        [ConfigurationKeyName("intelSdkEnabled")]
        [JsonPropertyName("intelSdkEnabled")]
        public bool IntelSdkEnabled { get; set; }
    }
}
