namespace AIPetDesktop.Infrastructure.CloudObjectStorage
{
    /// <summary>
    /// One provider's object storage. Every provider error is thrown as a TosException.
    /// </summary>
    public interface ICloudObjectStorageClient
    {
        Task<PutObjectOutput> PutObjectAsync(string bucket, string key, Stream content, CancellationToken ctk, Dictionary<string, string> meta);

        /// <summary>
        /// With an eTag equal to the object's, fails with the error code NotModified.
        /// </summary>
        GetObjectOutput GetObject(string bucket, string key, string eTag);
    }

    public class PutObjectOutput
    {
        public string ETag { get; set; }
    }

    public class GetObjectOutput : IDisposable
    {
        public Stream Content { get; set; }
        public string ETag { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }
}
