// Stand-in: the storage that both object-storage SDK stand-ins in this folder work on. A local
// folder stands for the cloud: the endpoint names the folder, a bucket is a sub-folder, an object
// a file. ETag = MD5 of the content.
using System.Security.Cryptography;

namespace ObjectStorageSdks
{
    internal class LocalObjectStore
    {
        private readonly string _root;

        public LocalObjectStore(string endpoint)
        {
            _root = Path.GetFullPath(endpoint);
        }

        /// <summary>Stores the content; returns the error code, or null and the ETag.</summary>
        public async Task<(string? error, string eTag)> PutAsync(string bucket, string key, Stream content, CancellationToken ctk)
        {
            var bucketDir = Path.Combine(_root, bucket);
            if (!Directory.Exists(bucketDir))
            {
                return ("NoSuchBucket", "");
            }
            var path = Path.Combine(bucketDir, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a temporary file first, so a failed upload leaves the old object whole.
            var tmp = path + ".uploading";
            using (var file = File.Create(tmp))
            {
                await content.CopyToAsync(file, ctk);
            }
            File.Move(tmp, path, overwrite: true);
            return (null, ETagOf(path));
        }

        /// <summary>Opens the object; returns the error code, or null, the content and the ETag.</summary>
        public (string? error, Stream? content, string eTag) Get(string bucket, string key, string? ifNoneMatch)
        {
            var bucketDir = Path.Combine(_root, bucket);
            if (!Directory.Exists(bucketDir))
            {
                return ("NoSuchBucket", null, "");
            }
            var path = Path.Combine(bucketDir, key);
            if (!File.Exists(path))
            {
                return ("NoSuchKey", null, "");
            }
            var eTag = ETagOf(path);
            if (!string.IsNullOrEmpty(ifNoneMatch) && string.Equals(ifNoneMatch.Trim('"'), eTag, StringComparison.OrdinalIgnoreCase))
            {
                return ("NotModified", null, eTag);
            }
            return (null, File.OpenRead(path), eTag);
        }

        public static string NewRequestId()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string ETagOf(string path)
        {
            using var file = File.OpenRead(path);
            return Convert.ToHexString(MD5.HashData(file));
        }
    }
}
