using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using AIPetDesktop.Infrastructure.Storage;
using LanguageResource = AIPetDesktop.Shell.Assets.language.language;

namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// The signed-in user's state.
    /// </summary>
    public class UserState
    {
        private static readonly object TokenLock = new object();

        private static string? _token;

        private static bool _tokenLoaded;

        private static string? _language;

        public static bool IsLogin { get; set; }

        /// <summary>The file that keeps the token across starts, encrypted for the Windows user.</summary>
        private static string TokenFilePath => Path.Combine(AppContext.DataPath, "tokenInfo");

        /// <summary>
        /// The user's token. Read from tokenInfo on first use; setting it writes that file, and
        /// an empty token deletes it.
        /// </summary>
        public static string Token
        {
            get
            {
                lock (TokenLock)
                {
                    if (!_tokenLoaded)
                    {
                        _token = LoadToken();
                        _tokenLoaded = true;
                    }
                    return _token;
                }
            }
            set
            {
                lock (TokenLock)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        SecurityStorage.DeleteIsolateFile(TokenFilePath);
                    }
                    else
                    {
                        using var stream = new FileStream(TokenFilePath, FileMode.Create, FileAccess.Write);
                        SecurityStorage.EncryptDataToStream(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser, stream);
                    }
                    _token = value;
                    _tokenLoaded = true;
                }
            }
        }

        public static string ModelInfo { get; set; }

        /// <summary>
        /// The language code ("zh", "en"); setting it switches the culture the language
        /// resources are read in. Empty follows the system's language.
        /// </summary>
        public static string Language
        {
            get => _language;
            set
            {
                LanguageResource.Culture = string.IsNullOrEmpty(value) ? null : CultureInfo.GetCultureInfo(value);
                _language = value;
            }
        }

        /// <summary>The status info the pages last set.</summary>
        public static object StatusInfo { get; set; }

        /// <summary>The chat info the pages last set.</summary>
        public static JsonNode? ChatInfo { get; set; }

        /// <summary>The user info last fetched from the backend.</summary>
        public static JsonNode? UserInfo { get; set; }

        /// <summary>
        /// Signs the user out locally: forgets the user's data and deletes the saved token.
        /// </summary>
        public static void ClearUserData()
        {
            Token = null;
            IsLogin = false;
            ModelInfo = null;
            StatusInfo = null;
            ChatInfo = null;
            UserInfo = null;
        }

        /// <summary>The token saved in tokenInfo; null when there is none or it cannot be read.</summary>
        private static string? LoadToken()
        {
            try
            {
                if (!File.Exists(TokenFilePath))
                {
                    return null;
                }
                using var stream = new FileStream(TokenFilePath, FileMode.Open, FileAccess.Read);
                return Encoding.UTF8.GetString(SecurityStorage.DecryptDataFromStream(null, DataProtectionScope.CurrentUser, stream));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
