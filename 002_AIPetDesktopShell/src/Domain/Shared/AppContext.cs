using AIPetDesktop.Domain.Const;
using AIPetDesktop.Infrastructure.App;

namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// What the whole program shares: its services, data folder and channel.
    /// </summary>
    public class AppContext : IAppContext
    {
        public static IServiceProvider ServiceProvider { get; set; }

        public static string DataPath => throw new NotImplementedException();

        public static ProductChannel ProductType => throw new NotImplementedException();

        public static string SensorsServerUrl => throw new NotImplementedException();

        public static string AppVersion => throw new NotImplementedException();

        public static string AppChannel => throw new NotImplementedException();

        public static Dictionary<string, string> GetCommonHeader() => throw new NotImplementedException();

        public static object GetAppState() => throw new NotImplementedException();
    }
}
