// Stand-in for the Aliyun OSS SDK: only the calls AliOssClient makes, done on a local folder
// through LocalObjectStore. Errors are OssException with the provider's error code and a request id.
using ObjectStorageSdks;

namespace Aliyun.OSS
{
    public class OssClient
    {
        private readonly LocalObjectStore _store;
        private readonly int _timeoutMs;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken, string region, int timeoutMs)
        {
            _store = new LocalObjectStore(endpoint);
            _timeoutMs = timeoutMs;
        }

        public async Task<PutObjectResult> PutObjectAsync(string bucketName, string key, Stream content, IDictionary<string, string>? userMetadata, CancellationToken ctk)
        {
            var requestId = LocalObjectStore.NewRequestId();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctk);
            timeout.CancelAfter(_timeoutMs);
            var (error, eTag) = await _store.PutAsync(bucketName, key, content, timeout.Token);
            if (error != null)
            {
                throw new OssException(error, requestId);
            }
            return new PutObjectResult { ETag = eTag };
        }

        /// <summary>
        /// With a nonmatching ETag equal to the object's, the call fails with NotModified.
        /// </summary>
        public OssObject GetObject(string bucketName, string key, string? nonmatchingETag)
        {
            var requestId = LocalObjectStore.NewRequestId();
            var (error, content, eTag) = _store.Get(bucketName, key, nonmatchingETag);
            if (error != null)
            {
                throw new OssException(error, requestId);
            }
            return new OssObject { Content = content!, ETag = eTag };
        }
    }

    public class PutObjectResult
    {
        public string ETag { get; set; }
    }

    public class OssObject : IDisposable
    {
        public Stream Content { get; set; }
        public string ETag { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }

    public class OssException : Exception
    {
        public OssException(string errorCode, string requestId) : base($"OSS error {errorCode}")
        {
            ErrorCode = errorCode;
            RequestId = requestId;
        }

        public string ErrorCode { get; }
        public string RequestId { get; }
    }
}
