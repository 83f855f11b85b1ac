using System.Text.Json.Nodes;

namespace AIPetDesktop.Domain.Modules
{
    /// <summary>
    /// The user's settings in appsetting.json in the data folder.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        public SettingInfo SettingInfo => throw new NotImplementedException();

        public Task SetSettingInfoByKey(string key, JsonNode? value) => throw new NotImplementedException();
    }
}
