using System.Runtime.InteropServices;

namespace AIPetDesktop.Infrastructure.DataReport
{
    public partial class SensorsDataReporter<AppContextProvidor>
    {
        private static void InitSensorsServerUrl()
        {
            _server = AppContextProvidor.SensorsServerUrl ?? "";
        }

        /// <summary>
        /// The properties every record carries: the program's version and channel and the OS it
        /// runs on.
        /// </summary>
        private static Dictionary<string, object> GetSensorPredefinedCommonProperties()
        {
            return new Dictionary<string, object>
            {
                ["$app_version"] = AppContextProvidor.AppVersion,
                ["channel"] = AppContextProvidor.AppChannel,
                ["$os"] = OperatingSystem.IsWindows() ? "Windows" : RuntimeInformation.OSDescription.Split(' ')[0],
                ["$os_version"] = Environment.OSVersion.Version.ToString(),
                ["$lib"] = "csharp",
            };
        }
    }
}
