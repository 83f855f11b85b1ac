using System.Security.Cryptography;

namespace AIPetDesktop.Infrastructure.Storage
{
    /// <summary>
    /// Data kept encrypted with the Windows data protection API (DPAPI).
    /// </summary>
    public static class SecurityStorage
    {
        public static void EncryptDataToStream(byte[] data, byte[] entropy, DataProtectionScope scope, Stream stream) => throw new NotImplementedException();

        public static byte[] DecryptDataFromStream(byte[] entropy, DataProtectionScope scope, Stream stream) => throw new NotImplementedException();

        public static void DeleteIsolateFile(string path) => throw new NotImplementedException();
    }
}
