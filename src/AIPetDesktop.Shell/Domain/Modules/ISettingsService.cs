using System.Text.Json.Nodes;

namespace AIPetDesktop.Domain.Modules
{
    /// <summary>
    /// The user's settings (appsetting.json in the data folder).
    /// </summary>
    public interface ISettingsService
    {
        SettingInfo SettingInfo { get; }

        /// <summary>Writes one setting by its key and publishes SettingChanedEvent.</summary>
        Task SetSettingInfoByKey(string key, JsonNode? value);
    }
}
