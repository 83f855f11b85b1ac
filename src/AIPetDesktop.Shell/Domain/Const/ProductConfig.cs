using Microsoft.Extensions.Configuration;

namespace AIPetDesktop.Domain.Const
{
    /// <summary>
    /// Product settings shipped with the program: section ProductConfig of appsettings.json.
    /// </summary>
    public static class ProductConfig
    {
        private static IConfiguration? _section;

        public static void Load(IConfiguration configuration)
        {
            _section = configuration.GetSection(nameof(ProductConfig));
        }

        private static string Get(string key) => _section?[key] ?? "";

        /// <summary>"doudou" or "hakko": the brand the windows show.</summary>
        public static string BusinessLine => Get(nameof(BusinessLine));

        /// <summary>A ProductChannel name.</summary>
        public static string Channel => Get(nameof(Channel));

        /// <summary>Where analytics records are posted; empty sends nothing.</summary>
        public static string SensorsServerUrl => Get(nameof(SensorsServerUrl));

        /// <summary>The window name of the partner host program's message window.</summary>
        public static string PartnerHostWindowName => Get(nameof(PartnerHostWindowName));

        public static string UserInfoUrl => Get(nameof(UserInfoUrl));

        public static string UpdateCheckUrl => Get(nameof(UpdateCheckUrl));

        public static string QQLoginUrl => Get(nameof(QQLoginUrl));

        public static string GoogleLoginUrl => Get(nameof(GoogleLoginUrl));

        public static string IntelSdkInfoUrl => Get(nameof(IntelSdkInfoUrl));

        public static string IntelScenePackagesUrl => Get(nameof(IntelScenePackagesUrl));

        public static string IntelAppId => Get(nameof(IntelAppId));

        public static string CloudStorageCredentialUrl => Get(nameof(CloudStorageCredentialUrl));
    }
}
