using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace AIPetDesktop.Infrastructure.Storage
{
    /// <summary>
    /// Data kept encrypted with the Windows data protection API (DPAPI).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class SecurityStorage
    {
        /// <summary>
        /// Encrypts the data with DPAPI and writes the encrypted bytes to the stream, from its
        /// current position.
        /// </summary>
        public static void EncryptDataToStream(byte[] data, byte[] entropy, DataProtectionScope scope, Stream stream)
        {
            var encrypted = ProtectedData.Protect(data, entropy, scope);
            stream.Write(encrypted, 0, encrypted.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads the stream to its end and decrypts what was read; the same entropy and scope
        /// as at encryption are needed.
        /// </summary>
        public static byte[] DecryptDataFromStream(byte[] entropy, DataProtectionScope scope, Stream stream)
        {
            using var encrypted = new MemoryStream();
            stream.CopyTo(encrypted);
            return ProtectedData.Unprotect(encrypted.ToArray(), entropy, scope);
        }

        /// <summary>
        /// Deletes the encrypted file; a file that does not exist is no error.
        /// </summary>
        public static void DeleteIsolateFile(string path)
        {
            File.Delete(path);
        }
    }
}
