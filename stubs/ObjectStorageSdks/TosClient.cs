// Stand-in for the Volcengine TOS SDK: only the calls VolcTosClient makes, done on a local folder
// through LocalObjectStore. Errors are TosServerException with the provider's error code and a
// request id.
using ObjectStorageSdks;

namespace TOS
{
    public class TosClient
    {
        private readonly LocalObjectStore _store;
        private readonly int _timeoutMs;

        /// <summary>
        /// The credentials and region are ignored and nothing is signed in this stub, whereas the
        /// Volcengine TOS SDK uses them to sign each request it sends.
        /// </summary>
        public TosClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken, string region, int timeoutMs)
        {
            _store = new LocalObjectStore(endpoint);
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// The metadata argument is dropped here, unlike TOS, which stores user metadata with the
        /// object.
        /// </summary>
        public async Task<TosPutObjectResult> PutObjectAsync(string bucket, string key, Stream content, IDictionary<string, string>? meta, CancellationToken ctk)
        {
            var requestId = LocalObjectStore.NewRequestId();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctk);
            timeout.CancelAfter(_timeoutMs);
            var (error, eTag) = await _store.PutAsync(bucket, key, content, timeout.Token);
            if (error != null)
            {
                throw new TosServerException(error, requestId);
            }
            return new TosPutObjectResult { ETag = eTag };
        }

        /// <summary>
        /// With ifNoneMatch equal to the object's ETag, the call fails with NotModified (304).
        /// </summary>
        public TosObject GetObject(string bucket, string key, string? ifNoneMatch)
        {
            var requestId = LocalObjectStore.NewRequestId();
            var (error, content, eTag) = _store.Get(bucket, key, ifNoneMatch);
            if (error != null)
            {
                throw new TosServerException(error, requestId);
            }
            return new TosObject { Content = content!, ETag = eTag };
        }
    }

    public class TosPutObjectResult
    {
        public string ETag { get; set; }
    }

    public class TosObject : IDisposable
    {
        public Stream Content { get; set; }
        public string ETag { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }

    public class TosServerException : Exception
    {
        public TosServerException(string code, string requestId) : base($"TOS error {code}")
        {
            Code = code;
            RequestID = requestId;
        }

        public string Code { get; }
        public string RequestID { get; }
    }
}
