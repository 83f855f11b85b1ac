/*
 * Holds program-wide statics: the service provider that App sets once the host is built, the
 * per-user data folder, the channel and the version. These values also make up the common request
 * headers and the app state object. Because IAppContext is implemented with static members, this
 * class can be the type argument of SensorsDataReporter.
 */
using System.IO;
using System.Reflection;
using AIPetDesktop.Domain.Const;
using AIPetDesktop.Infrastructure.App;
using AIPetDesktop.Infrastructure.Device;

namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// What the whole program shares: its services, data folder, channel and version.
    /// </summary>
    public class AppContext : IAppContext
    {
        /// <summary>
        /// Lazy makes the folder once, on first read, and is thread-safe by default.
        /// CreateDirectory also succeeds when the folder already exists.
        /// </summary>
        private static readonly Lazy<string> _dataPath = new Lazy<string>(() =>
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIPetDesktop")).FullName);

        /// <summary>
        /// Null until App assigns it after building the host, which is why code such as
        /// WindowManager reads it with ?.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }

        /// <summary>The user's data folder of the program, created on first use.</summary>
        public static string DataPath => _dataPath.Value;

        /// <summary>
        /// Parsing is case-sensitive and also accepts numeric strings. An unknown or empty channel
        /// gives ai_spark.
        /// </summary>
        public static ProductChannel ProductType => Enum.TryParse<ProductChannel>(ProductConfig.Channel, out var channel) ? channel : ProductChannel.ai_spark;

        public static string SensorsServerUrl => ProductConfig.SensorsServerUrl;

        public static string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";

        public static string AppChannel => ProductType.ToString();

        /// <summary>
        /// The headers the pages send to the backend.
        /// </summary>
        public static Dictionary<string, string> GetCommonHeader()
        {
            var headers = new Dictionary<string, string>
            {
                ["device-identifier"] = DeviceInfoManager.GetNativeDeviceId(),
                ["app-version"] = AppVersion,
                ["channel"] = AppChannel,
                ["language"] = UserState.Language ?? "",
            };
            // The token header is added only when there is a non-empty token.
            if (!string.IsNullOrEmpty(UserState.Token))
            {
                headers["token"] = UserState.Token;
            }
            return headers;
        }

        public static object GetAppState()
        {
            return new { version = AppVersion, channel = AppChannel, isLogin = UserState.IsLogin };
        }
    }
}
